/*
 * Gives the rest of the code read, add and delete access to the context's AtlasDelayedCalls set.
 * Add and Delete only change what the context tracks, and none of these methods saves changes
 * itself.
 */
using Broker.database;
using Broker.Domain.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Broker.core.Interfaces.Concrete
{
    public class AtlasDelayedCallRepository : IAtlasDelayedCallRepository
    {
        DatabaseContext DbContext;

        public AtlasDelayedCallRepository(DatabaseContext dbContext)
        {
            DbContext = dbContext;
        }

        public void Add(AtlasDelayedCall atlasDelayedCall)
        {
            DbContext.AtlasDelayedCalls.Add(atlasDelayedCall);
        }

        public void Delete(int atlasDelayedCallId)
        {
            // Removes every row whose Id matches; if no row matches, nothing is removed.
            DbContext.AtlasDelayedCalls.RemoveRange(DbContext.AtlasDelayedCalls.Where(m => m.Id == atlasDelayedCallId));
        }

        public IEnumerable<AtlasDelayedCall> Get()
        {
            // Returns the set itself, not a list copied from it.
            return DbContext.AtlasDelayedCalls;
        }
    }
}
