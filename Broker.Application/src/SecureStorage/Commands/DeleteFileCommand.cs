/*
 * Handles a file deletion request in two steps. It first checks that the identifier parses as a
 * GUID and throws before anything is dispatched if it does not. The UseDeferredDelete flag then
 * picks the path: a DeleteFileEvent is sent through MediatR and its integer result returned, or a
 * DeferredDeleteCommand is enqueued and null returned.
 */
using MediatR;
using Broker.Application.SecureStorage.Events;
using System.Threading.Tasks;
using System.Threading;
using Broker.Application.Common.Extensions;
using CommandScheduler;
using System;

namespace Broker.Application.SecureStorage.Commands
{
    public class DeleteFileCommand : IRequest<int?>
    {
        /// <summary>
        /// The default is a valid GUID, so a request that never sets this passes validation.
        /// </summary>
        public string FileIdentifier { get; set; } = Guid.NewGuid().ToString();
        public bool UseDeferredDelete { get; set; }
    }

    // Command Handlers
    public class DeleteFileCommandHandler : IRequestHandler<DeleteFileCommand, int?>
    {
        readonly IMediator _mediator;

        public DeleteFileCommandHandler(IMediator mediator)
        {
            this._mediator = mediator;
        }

        public async Task<int?> Handle(DeleteFileCommand request, CancellationToken cancellationToken)
        {
            ValidateDeleteRequest(request);

            // Returns the DeleteFileEvent count; the deferred path below yields null instead, so
            // callers must handle both.
            if (!request.UseDeferredDelete)
            {
                return await ProcessSychronousDelete(request.FileIdentifier, cancellationToken);
            }

            await ProcessDeferredDelete(request.FileIdentifier);
            return null;
        }

        async Task ProcessDeferredDelete(string identifier)
        {
            // Nothing waits on a result from the enqueued command, which is why Handle returns
            // null for this path.
            _mediator.Enqueue(new DeferredDeleteCommand
            {
                Identifier = identifier
            });
        }

        async Task<int> ProcessSychronousDelete(string identifier, CancellationToken cancellationToken)
        {
            // IsUpdate is false here, unlike UpdateFileEventHandler, which sends the same event
            // with IsUpdate true when replacing a payload.
            return await _mediator.Send(new DeleteFileEvent
            {
                Identifier = identifier,
                IsUpdate = false
            }, cancellationToken);
        }

        void ValidateDeleteRequest(DeleteFileCommand request)
        {
            if (!Guid.TryParse(request.FileIdentifier, out _))
                throw new Exception("Invalid File Identifier Provided");
        }
    }
}
