/*
 * Declares retrieval of a stored file by name and encrypted hash. The profile identifier list is
 * optional and defaults to null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Models;

namespace Broker.Application.Common.Interfaces
{
    public interface IFileRetriever
    {
        public Task<FilePayload> Retrieve(string fileName, string encryptedFileHash, CancellationToken cancellationToken, List<string> profileIdentifiers = null);
    }
}
