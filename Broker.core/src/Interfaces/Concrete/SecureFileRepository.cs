/*
 * Adds new secure file records through the database context given to the constructor, in the same
 * way as the metadata repository.
 */
using Broker.database;
using Broker.Domain.Entities;

namespace Broker.core.Interfaces.Concrete
{
    public class SecureFileRepository : ISecureFileRepository
    {
        private readonly DatabaseContext DbContext;

        public SecureFileRepository(DatabaseContext context)
        {
            DbContext = context;
        }

        // Create
        public void Add(SecureFile file)
        {
            // No save is issued here; the file is only passed to the context.
            DbContext.Add(file);
        }
    }
}
