/*
 * When dispatched, the handler sends one health check through the Atlas client, and the command
 * itself carries no data.
 */
using System.Threading;
using System.Threading.Tasks;
using Broker.core.Interfaces;
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class HealthCheckPublishCommand : IRequest
    {
    }
    
    public class HealthCheckPublishCommandHandler : IRequestHandler<HealthCheckPublishCommand>
    {
        private readonly IAtlasClient _atlasClient;

        public HealthCheckPublishCommandHandler(IAtlasClient atlasClient)
        {
            _atlasClient = atlasClient;
        }

        public async Task Handle(HealthCheckPublishCommand request, CancellationToken cancellationToken)
        {
            // CancellationToken.None is passed instead of the handler's token, so cancelling the
            // request does not cancel the send.
            await _atlasClient.SendHealthcheck(CancellationToken.None);
        }
    }
}
