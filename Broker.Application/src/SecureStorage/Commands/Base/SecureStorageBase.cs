/*
 * Checks through the injected database context whether a group with a given name exists, as a
 * shared check for secure storage commands.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.SecureStorage.Commands.Base
{
    public class SecureStorageBase
    {
        private readonly IApplicationDbContext _dbContext;

        public SecureStorageBase(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }
        /// <summary>
        /// Returns true as soon as any row in Groups has a Name equal to groupName, and false when
        /// none does.
        /// </summary>
        public async Task<bool> IsValidGroup(string groupName, CancellationToken cancellationToken)
        {
            return await _dbContext.Groups.AnyAsync(m => m.Name.Equals(groupName), cancellationToken);
        }
    }
}
