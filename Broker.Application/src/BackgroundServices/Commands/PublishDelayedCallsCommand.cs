/*
 * When dispatched, the handler asks the Atlas client to process its delayed calls. Unlike the
 * other publish handlers, it passes on the request's own cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.core.Interfaces;
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class PublishDelayedCallsCommand : IRequest
    {
    }
    
    public class PublishDelayedCallsCommandHandler : IRequestHandler<PublishDelayedCallsCommand>
    {
        private readonly IAtlasClient _atlasClient;

        public PublishDelayedCallsCommandHandler(IAtlasClient atlasClient)
        {
            _atlasClient = atlasClient;
        }

        public async Task Handle(PublishDelayedCallsCommand request, CancellationToken cancellationToken)
        {
            // The request's token flows through here, so cancelling the request can stop the
            // processing.
            await _atlasClient.ProcessDelayedCalls(cancellationToken);
        }
    }
}
