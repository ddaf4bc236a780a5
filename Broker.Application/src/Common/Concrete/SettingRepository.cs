/*
 * Reads and updates key/value Setting rows through the application database context, saving each
 * update immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Broker.Application.Common.Interfaces;
using System.Threading.Tasks;
using Broker.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.Common.Concrete
{
    public class SettingRepository : ISettingRepository
    {
        private readonly IApplicationDbContext _dbContext;

        public SettingRepository(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public IEnumerable<Setting> GetSettings()
        {
            // Returns the set itself, so each enumeration queries the database.
            return _dbContext.Settings;
        }

        public async Task<Setting> GetSettingById(int id)
        {
            return await _dbContext.Settings.FindAsync(id);
        }
        
        public Setting GetSetting(string key)
        {
            // First throws when no setting has this key, so UpdateSetting throws for an unknown
            // key too.
            return _dbContext.Settings.First(_ => _.Key.Equals(key));
        }

        public async Task UpdateSettingById(int id, string newValue)
        {
            // FindAsync gives null for an unknown id, so the id must exist for the assignment
            // below to succeed.
            var setting = await GetSettingById(id);
            setting.Value = newValue;
            await _dbContext.SaveChangesAsync();
        }
        
        public async Task UpdateSetting(string key, string newValue)
        {
            var setting = GetSetting(key);
            setting.Value = newValue;
            await _dbContext.SaveChangesAsync();
        }
    }
}
