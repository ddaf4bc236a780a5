/*
 * Replaces a stored file's payload and attributes. Handle validates the identifier, re-encrypts
 * any new payload with the file's existing key and a fresh IV, and gathers everything into a
 * SaveModel. That model then goes either into a queued DeferredUpdateCommand or straight into an
 * UpdateFileEvent. Both paths then put the encrypted payload into the hot cache when KeepHotUntil
 * lies in the future; they differ only in queueing versus sending and in the UseDeferredSave value
 * passed on.
 */
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.Application.SecureStorage.Commands.Base;
using Broker.Application.SecureStorage.Events;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.SecureStorage.Commands
{
    using CommandScheduler;

    public class UpdateFileCommandHandler : IRequestHandler<UpdateFileCommand, Unit>
    {
        private readonly IEncryptionService _encryptionService;
        private readonly IApplicationDbContext _dbContext;
        private readonly IHotCache _hotCache;
        private readonly IMediator _mediator;

        public UpdateFileCommandHandler(IMediator mediator,
            IEncryptionService encryptionService,
            IApplicationDbContext dbContext,
            IHotCache hotCache)
        {
            _encryptionService = encryptionService;
            _dbContext = dbContext;
            _hotCache = hotCache;
            _mediator = mediator;
        }

        public async Task<Unit> Handle(UpdateFileCommand request, CancellationToken cancellationToken)
        {
            // Throws before any work for a non-GUID identifier or one with no SecureFile row, so
            // the lookup below finds a row.
            ValidateUpdateRequest(request);

            var secureFile = await GetSecureFileByFileIdentifier(request.FileIdentifier, cancellationToken);

            // With no new payload, key, IV and ciphertext stay null and the length stays 0 in the
            // model passed on.
            string payloadKey = null;
            string encryptionIv = null;
            string encryptedPayload = null;
            int payloadLen = 0;            

            if (!string.IsNullOrEmpty(request.Payload))
            {
                // The key is reused from the stored file and only the IV is new, so updating with
                // the same text twice gives two different ciphertexts.
                payloadKey = secureFile.EncryptionKey;
                encryptionIv = _encryptionService.GenerateEncodedRandomEntropy();
                encryptedPayload = _encryptionService.Encrypt(request.Payload, new[] { payloadKey }, encryptionIv);
                // Length counts the characters of the string, not its encoded bytes.
                payloadLen = request.Payload.Length;
            }

            // Two hashes go out: FileHash over the plain text and EncryptedPayloadFileHash over
            // the ciphertext.
            var saveModel = new SaveModel
            {
                FileIdentifier = request.FileIdentifier,
                Payload = request.Payload,
                RestrictToCallingApplication = request.RestrictToCallingApplication,
                DeleteAfter = request.DeleteAfter,
                Metadata = request.Metadata,
                DestinationGroup = request.DestinationGroup,
                PayloadKey = payloadKey,
                BackendIdentifier = secureFile.BackendIdentifier,
                EncryptionIv = encryptionIv,
                EncryptedPayload = encryptedPayload,
                EncryptedPayloadFileHash = encryptedPayload.ComputeSha256Hash(),
                FileHash = request.Payload.ComputeSha256Hash(),
                EndpointId = null,
                PayloadByteLength = payloadLen,
                KeepHotUntil = request.KeepHotUntil
            };

            // The deferred path returns once the command is queued, so the caller sees success
            // before the update event runs, and that event's failures show only in the background
            // job.
            if (request.UseDeferredSave)
            {
                await ProcessDeferredSave(saveModel, cancellationToken);
            }
            else
            {
                await ProcessSychronousSave(saveModel, cancellationToken);
            }
         
            return Unit.Value;
        }

        /// <summary>
        /// Matches with case-sensitive string Equals; validation has already confirmed that a row
        /// exists.
        /// </summary>
        private async Task<Domain.Entities.SecureFile> GetSecureFileByFileIdentifier(string fileIdentifier, CancellationToken cancellationToken)
        {
            return await _dbContext.SecureFiles
                .FirstOrDefaultAsync(_ => _.FileIdentifier.Equals(fileIdentifier), cancellationToken);
        }

        private async Task ProcessDeferredSave(SaveModel saveModel, CancellationToken cancellationToken)
        {
            // Only the ciphertext is queued, never the plain payload. Enqueue is not awaited.
            _mediator.Enqueue(new DeferredUpdateCommand
            {
                FileIdentifier = saveModel.FileIdentifier,
                EncryptedPayload = saveModel.EncryptedPayload,
                RestrictToCallingApplication = saveModel.RestrictToCallingApplication,
                DeleteAfter = saveModel.DeleteAfter,
                Metadata = saveModel.Metadata,
                DestinationGroup = saveModel.DestinationGroup,
                UseDeferredSave = true,
                KeepHotUntil = saveModel.KeepHotUntil,
                EncryptionIv = saveModel.EncryptionIv,
                EncryptedFileHash = saveModel.EncryptedPayloadFileHash,
                FileHash = saveModel.FileHash,
                PayloadBytes = saveModel.PayloadByteLength
            });

            if (!string.IsNullOrEmpty(saveModel.EncryptedPayload))
            {
                // The entry is Base64 encoded, the form GetPayloadAndOrMetadataQueryHandler
                // decodes. When KeepHotUntil is null or already past, this code does not touch any
                // existing entry.
                if (saveModel.KeepHotUntil != null
                    && saveModel.KeepHotUntil > DateTime.UtcNow)
                {
                    await _hotCache.Store(saveModel.FileIdentifier, saveModel.EncryptedPayload.Base64Encode(),
                        cancellationToken);
                }
            }
        }

        /// <summary>
        /// The event runs inside the request, so its exceptions reach the caller and the cache is
        /// written only after it succeeds.
        /// </summary>
        private async Task ProcessSychronousSave(SaveModel saveModel, CancellationToken cancellationToken)
        {
            // Process immediately
            await _mediator.Send(new UpdateFileEvent
            {
                FileIdentifier = saveModel.FileIdentifier,
                EncryptedPayload = saveModel.EncryptedPayload,
                RestrictToCallingApplication = saveModel.RestrictToCallingApplication,
                DeleteAfter = saveModel.DeleteAfter,
                Metadata = saveModel.Metadata,
                DestinationGroup = saveModel.DestinationGroup,
                UseDeferredSave = false,
                KeepHotUntil = saveModel.KeepHotUntil,
                EncryptionIv = saveModel.EncryptionIv,
                EncryptedFileHash = saveModel.EncryptedPayloadFileHash,
                FileHash = saveModel.FileHash,
                PayloadBytes = saveModel.PayloadByteLength
            }, cancellationToken);

            if (!string.IsNullOrEmpty(saveModel.EncryptedPayload))
            {
                if (saveModel.KeepHotUntil != null
                    && saveModel.KeepHotUntil > DateTime.UtcNow)
                {
                    await _hotCache.Store(saveModel.FileIdentifier, saveModel.EncryptedPayload.Base64Encode(),
                        cancellationToken);
                }
            }
        }

        private void ValidateUpdateRequest(UpdateFileCommand request)
        {
            // The GUID check is format only; Any below runs a database query.
            if (!Guid.TryParse(request.FileIdentifier, out _))
                throw new Exception("Invalid File Identifier Provided");

            if (!_dbContext.SecureFiles.Any(_ => _.FileIdentifier.Equals(request.FileIdentifier)))
                throw new Exception("Unrecognised File");
        }
    }

}
