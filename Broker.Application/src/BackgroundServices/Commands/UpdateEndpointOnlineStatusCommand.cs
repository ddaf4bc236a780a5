/*
 * An empty MediatR request whose handler only awaits UpdateOnlineStatus on the injected secure
 * storage endpoint pool. All the work is left to the pool. The cancellation token is not passed
 * on, so cancelling the request does not interrupt an update that has already started.
 */
using Broker.Application.Common.Exceptions;
using Broker.Application.Common.Interfaces;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.BackgroundServices.Commands
{
    public class UpdateEndpointOnlineStatusCommand : IRequest
    {

    }

    public class UpdateEndpointOnlineStatusCommandHandler : IRequestHandler<UpdateEndpointOnlineStatusCommand>
    {
        private readonly ISecureStorageEndpointPool _endpointPool;

        public UpdateEndpointOnlineStatusCommandHandler(ISecureStorageEndpointPool endpointPool)
        {
            _endpointPool = endpointPool;
        }

        public async Task Handle(UpdateEndpointOnlineStatusCommand request, CancellationToken cancellationToken)
        {
            await _endpointPool.UpdateOnlineStatus();
        }
    }


}
