/*
 * Declares a pool of storage endpoints with optional group filtering, plus updates to online
 * status, latency and usage times.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Broker.Application.Common.Interfaces
{
    public interface ISecureStorageEndpointPool
    {
        /// <summary>
        /// A null group is the default.
        /// </summary>
        IEnumerable<INimbusClient> GetEndpoints(string group = null);
        Task UpdateOnlineStatus();
        Task UpdateLastRead(string profileIdentifier, decimal? latency = null);
        Task UpdateLastWrite(string profileIdentifier, decimal? latency = null);
        Task TakeEndpointOffline(string profileIdentifier);
    }
}
