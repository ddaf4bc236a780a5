/*
 * Declares an asynchronous cache of encrypted payload strings keyed by file identifier, with
 * store, lookup, fetch, removal and a listing of cached identifiers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.Common.Interfaces
{
    public interface IHotCache
    {
        Task Store(string fileIdentifier, string encryptedPayload, CancellationToken cancellationToken);
        Task<bool> IsInCache(string fileIdentifier, CancellationToken cancellationToken);
        Task<string> Get(string fileIdentifier, CancellationToken cancellationToken);
        Task Remove(string fileIdentifier, CancellationToken cancellationToken);
        Task<string[]> GetCacheFileList(CancellationToken cancellationToken);
    }
}
