/*
 * Declares the asynchronous calls the broker makes to the Atlas service, each cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Models;

namespace Broker.core.Interfaces
{
    public interface IAtlasClient
    {
        public Task<bool> IsAvailable(CancellationToken cancellationToken);
        /// <summary>
        /// ValidateTokenCommandHandler treats a null result as failure. Otherwise it reads
        /// ClientId, Secret and the tunnel configuration from the returned Token.
        /// </summary>
        Task<Token> JoinNetwork(CancellationToken cancellationToken);
        public Task<bool> PostBillingData(object billingData, CancellationToken cancellationToken);

        public Task PublishProfile(object profile, CancellationToken cancellationToken);

        public Task SendHealthcheck(CancellationToken cancellationToken);

        public Task ProcessDelayedCalls(CancellationToken cancellationToken);

        public Task<BriefProfile> RetrieveProfile(string endpoint, CancellationToken cancellationToken);
    }
}
