using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Models;

namespace Broker.Application.Common.Interfaces
{
    /// <summary>
    /// Places encrypted payloads on storage endpoints.
    /// </summary>
    public interface IFileSender
    {
        /// <summary>
        /// Stores a file on the network. If previously stored, destination is the same and existing file overwritten.
        /// </summary>
        Task<List<ReceivingEndpoint>> Store(string encryptedPayload, string backendIdentifier, string endpointId, string group, CancellationToken cancellationToken);

        /// <summary>
        /// Stores on one endpoint and returns that endpoint, unlike Store, which returns a list.
        /// </summary>
        Task<ReceivingEndpoint> AddToSingleSecureStorageEndpoint(string payload, string fileName, string fileHash, string senderIdentifier, string recieverIdentifier);
        string GenerateBackendIdentifier();
    }
}
