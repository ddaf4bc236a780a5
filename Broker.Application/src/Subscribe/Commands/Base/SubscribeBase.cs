/*
 * Base class for subscribe handlers that share group cleanup. RemoveOrphanedGroups deletes every
 * group that no longer has any endpoint membership, so a derived handler calls it after saving its
 * own change.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.Subscribe.Commands.Base
{
    public class SubscribeBase
    {
        private readonly IApplicationDbContext _dbContext;

        protected SubscribeBase(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        protected async Task RemoveOrphanedGroups(CancellationToken cancellationToken)
        {
            // ToList loads all groups first, so the loop does not enumerate a live query while it
            // runs counts and stages removals.
            foreach (Group group in _dbContext.Groups.ToList())
            {
                int totalMembers= await _dbContext.EndpointGroups.CountAsync(m=>m.GroupId.Equals(group.Id), cancellationToken);
                // Removals are only staged here; nothing is deleted until the single save after
                // the loop.
                if (totalMembers<= 0)
                {
                    Log.Information("Group > {0} < has no endpoints and will be removed", group.Name);
                    _dbContext.Groups.Remove(group);
                }
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
