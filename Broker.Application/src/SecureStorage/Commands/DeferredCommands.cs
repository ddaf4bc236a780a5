/*
 * Three command types hold the values of a deferred create, update or delete, and one handler
 * turns each into the matching event and sends it through the mediator. Each event is awaited, so
 * a failing event also fails the queued command. Values are copied field for field, so a field
 * added to an event must also be added to its command and to the copy in the handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.SecureStorage.Events;
using MediatR;

namespace Broker.Application.SecureStorage.Commands
{
    /// <summary>
    /// The commands that CommandScheduler queues for a deferred save, update or delete; each sends
    /// its event with the same values when the background job runs.
    /// </summary>
    public class DeferredCreateCommand : IRequest
    {
        /// <summary>
        /// The database key of the already saved SecureFile; the create event uses it as
        /// SecureFileId for its location rows.
        /// </summary>
        public int Id { get; set; }
        public string EncryptedPayload { get; set; }
        public string EndpointId { get; set; }
        public string DestinationGroup { get; set; }
        public string BackendIdentifier { get; set; }
        /// <summary>
        /// The byte count is passed on unchanged to the create event, which reports it for billing.
        /// </summary>
        public int PayloadByteLength { get; set; }
    }

    public class DeferredUpdateCommand : IRequest
    {
        public string FileIdentifier { get; set; }
        public string EncryptedPayload { get; set; }
        public string EncryptionIv { get; set; }
        public string EncryptedFileHash { get; set; }
        public string FileHash { get; set; }
        public string RestrictToCallingApplication { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }
        /// <summary>
        /// Passed through unchanged; UpdateFileCommandHandler always sets it to true when it queues
        /// this command.
        /// </summary>
        public bool UseDeferredSave { get; set; }
        public DateTime? KeepHotUntil { get; set; }
        /// <summary>
        /// Set by UpdateFileCommandHandler from the length of the plain payload string, so it
        /// counts characters.
        /// </summary>
        public int PayloadBytes { get; set; }
    }

    public class DeferredDeleteCommand : IRequest
    {
        public string Identifier { get; set; }
    }

    public class DeferredCommandHandler : IRequestHandler<DeferredCreateCommand>, IRequestHandler<DeferredUpdateCommand>, IRequestHandler<DeferredDeleteCommand>
    {
        private readonly IMediator _mediator;

        public DeferredCommandHandler(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// The event returns the number of endpoints now holding a copy; the command has no result,
        /// so that number is dropped here.
        /// </summary>
        public async Task Handle(DeferredCreateCommand request, CancellationToken cancellationToken)
        {
            await _mediator.Send(new CreateFileEvent
            {
                Id = request.Id,
                EncryptedPayload = request.EncryptedPayload,
                EndpointId = request.EndpointId,
                DestinationGroup = request.DestinationGroup,
                BackendIdentifier = request.BackendIdentifier,
                PayloadByteLength = request.PayloadByteLength
            }, cancellationToken);
        }

        /// <summary>
        /// The event gets exactly the values captured when the command was queued, including the IV
        /// and both hashes.
        /// </summary>
        public async Task Handle(DeferredUpdateCommand request, CancellationToken cancellationToken)
        {
            await _mediator.Send(new UpdateFileEvent
            {
                FileIdentifier = request.FileIdentifier,
                EncryptedPayload = request.EncryptedPayload,
                EncryptionIv = request.EncryptionIv,
                EncryptedFileHash = request.EncryptedFileHash,
                FileHash = request.FileHash,
                RestrictToCallingApplication = request.RestrictToCallingApplication,
                DeleteAfter = request.DeleteAfter,
                Metadata = request.Metadata,
                DestinationGroup = request.DestinationGroup,
                UseDeferredSave = request.UseDeferredSave,
                KeepHotUntil = request.KeepHotUntil,
                PayloadBytes = request.PayloadBytes
            }, cancellationToken);
        }

        public async Task Handle(DeferredDeleteCommand request, CancellationToken cancellationToken)
        {
            // IsUpdate false means the file record is removed once no copies remain, or left
            // ToBeDeleted while some do.
            await _mediator.Send(new DeleteFileEvent { Identifier = request.Identifier, IsUpdate = false }, cancellationToken);
        }
    }
}
