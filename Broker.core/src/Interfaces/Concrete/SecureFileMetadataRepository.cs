/*
 * Stores new secure file metadata records by handing each one to the database context received
 * through the constructor.
 */
using Broker.core.Interfaces;
using Broker.database;
using Broker.Domain.Entities;

namespace Broker.core.Interfaces.Concrete
{
    public class SecureFileMetadataRepository : ISecureFileMetadataRepository
    {
        private readonly DatabaseContext DbContext;

        public SecureFileMetadataRepository(DatabaseContext context)
        {
            DbContext = context;
        }

        // Create
        public void Add(SecureFileMetadata secureFileMetadata)
        {
            // The entity is only passed to the context's Add; no save is called here, so writing
            // it to the database is left to the context's owner.
            DbContext.Add(secureFileMetadata);
        }
    }
}
