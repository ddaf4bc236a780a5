/*
 * Declares the create operation for secure files, which SecureFileRepository implements.
 */
using Broker.core.Interfaces.Concrete;
using Broker.Domain.Entities;

namespace Broker.core.Interfaces
{
    public interface ISecureFileRepository
    {
        // Create
        void Add(SecureFile file);
    }
}
