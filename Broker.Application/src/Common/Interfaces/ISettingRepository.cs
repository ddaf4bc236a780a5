/*
 * Declares key/value settings access by key or numeric id. Values are strings, so callers convert
 * timestamps and flags themselves.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Broker.Domain.Entities;

namespace Broker.Application.Common.Interfaces
{
    public interface ISettingRepository
    {
        IEnumerable<Setting> GetSettings();
        Setting GetSetting(string key);
        Task UpdateSettingById(int id, string newValue);
        Task<Setting> GetSettingById(int id);
        Task UpdateSetting(string key, string newValue);
    }
}
