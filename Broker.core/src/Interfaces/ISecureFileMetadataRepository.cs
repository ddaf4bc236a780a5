/*
 * Declares the create operation for secure file metadata, which SecureFileMetadataRepository
 * implements.
 */
using Broker.core.Interfaces.Concrete;
using Broker.Domain.Entities;

namespace Broker.core.Interfaces
{
    public interface ISecureFileMetadataRepository
    {
        // Create
        void Add(SecureFileMetadata secureFileMetadata);
    }
}
