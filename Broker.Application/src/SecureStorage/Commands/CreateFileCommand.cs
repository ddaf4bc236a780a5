/*
 * Stores a payload in secure storage. The handler checks the identifier and the group, then
 * encrypts the payload with a new per-file password and entropy seed. It puts the plaintext, the
 * ciphertext, their SHA-256 hashes and the settings into a SaveModel. Both save paths first write
 * a SecureFile row and its metadata rows through CreateSecureFileEntity. Then the deferred path
 * queues a DeferredCreateCommand, and the synchronous path sends a CreateFileEvent and waits for
 * its endpoint count. If KeepHotUntil is still ahead, the Base64 ciphertext also goes into the hot
 * cache, keyed by the file identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.Application.SecureStorage.Commands.Base;
using Broker.Application.SecureStorage.Events;
using Broker.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Configuration;
using CommandScheduler;

namespace Broker.Application.SecureStorage.Commands
{
    /// <summary>
    /// FileIdentifier defaults to a new GUID, so callers may omit it; any value they supply must
    /// parse as a GUID.
    /// </summary>
    public class CreateFileCommand : IRequest<AddToSecureStorage>
    {
        public string FileIdentifier { get; set; } = Guid.NewGuid().ToString();
        public string Payload { get; set; }
        public string RestrictToCallingApplication { get; set; }
        /// <summary>
        /// Only copied onto the entity; nothing in this handler acts on DeleteAfter.
        /// </summary>
        public DateTime? DeleteAfter { get; set; }
        /// <summary>
        /// May be null; CreateSecureFileEntity then writes no metadata rows.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }
        /// <summary>
        /// Picks between ProcessDeferredSave and ProcessSychronousSave in Handle.
        /// </summary>
        public bool UseDeferredSave { get; set; }
        /// <summary>
        /// Compared with DateTime.UtcNow without regard to the value's Kind, so a local time is
        /// treated as if it were UTC.
        /// </summary>
        public DateTime? KeepHotUntil { get; set; }
    }

    // Command Handlers
    public class CreateFileCommandHandler : SecureStorageBase, IRequestHandler<CreateFileCommand, AddToSecureStorage>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IEncryptionService _encryptionService;
        private readonly ISettingRepository _settings;
        private readonly IFileSender _fileSender;
        private readonly IMediator _mediator;
        private readonly IHotCache _hotCache;

        /// <summary>
        /// The same dbContext is passed to SecureStorageBase, which supplies the IsValidGroup
        /// method that ValidateCreateRequest calls.
        /// </summary>
        public CreateFileCommandHandler(
            IApplicationDbContext dbContext,
            IEncryptionService encryptionService,
            ISettingRepository settings,
            IFileSender fileSender,
            IMediator mediator,
            IHotCache hotCache) : base(dbContext)
        {
            _dbContext = dbContext;
            _encryptionService = encryptionService;
            _settings = settings;
            _fileSender = fileSender;
            _mediator = mediator;
            _hotCache = hotCache;
        }

        /// <summary>
        /// Each file gets its own random password (a GUID string) and entropy seed, and both are
        /// stored on the entity so the payload can be decrypted later.
        /// </summary>
        public async Task<AddToSecureStorage> Handle(CreateFileCommand request, CancellationToken cancellationToken)
        {
            // Runs first, so a rejected request never generates keys, encrypts, or writes to the
            // database.
            await ValidateCreateRequest(request, cancellationToken);

            // The password is kept as PayloadKey and saved as the entity's EncryptionKey.
            var secureRandomPassword = Guid.NewGuid().ToString();
            // The seed becomes EncryptionIv on the SaveModel and EncryptionIV on the entity,
            // alongside the password.
            var seed = _encryptionService.GenerateEncodedRandomEntropy();
            var encryptedPayLoad = _encryptionService.Encrypt(request.Payload, new[] { secureRandomPassword }, seed);

            // FileHash is computed over the plaintext and EncryptedPayloadFileHash over the
            // ciphertext, so each can be checked on its own. EndpointId is read from the
            // "EndpointId" setting on every request.
            SaveModel saveModel = new SaveModel()
            {
                FileIdentifier = request.FileIdentifier,
                Payload = request.Payload,
                RestrictToCallingApplication = request.RestrictToCallingApplication,
                DeleteAfter = request.DeleteAfter,
                Metadata = request.Metadata,
                DestinationGroup = request.DestinationGroup,

                PayloadKey = secureRandomPassword,
                BackendIdentifier = _fileSender.GenerateBackendIdentifier(),
                EncryptionIv = seed,
                EncryptedPayload = encryptedPayLoad,
                EncryptedPayloadFileHash = encryptedPayLoad.ComputeSha256Hash(),
                FileHash = request.Payload.ComputeSha256Hash(),
                EndpointId = _settings.GetSetting("EndpointId").Value,
                PayloadByteLength = request.Payload.Length,
                KeepHotUntil = request.KeepHotUntil
            };

            if (request.UseDeferredSave)
                return await ProcessDeferredSave(saveModel, cancellationToken);

            return await ProcessSychronousSave(saveModel, cancellationToken);
        }

        /// <summary>
        /// The entity is saved before the job is queued, because the queued command refers to it by
        /// database Id; the caller receives no endpoint count.
        /// </summary>
        async Task<AddToSecureStorage> ProcessDeferredSave(SaveModel saveModel, CancellationToken cancellationToken)
        {
            // Passing true marks the row as StoredViaDeferredSave.
            var secureFile = await CreateSecureFileEntity(saveModel, cancellationToken, true);

            // Enqueue is not awaited, so this method returns before the queued create has run.
            _mediator.Enqueue(new DeferredCreateCommand
            {
                Id = secureFile.Id,
                EncryptedPayload = saveModel.EncryptedPayload,
                EndpointId = saveModel.EndpointId,
                DestinationGroup = saveModel.DestinationGroup,
                BackendIdentifier = saveModel.BackendIdentifier,
                PayloadByteLength = saveModel.PayloadByteLength
            });


            // The encrypted payload is cached only while KeepHotUntil is still in the future; a
            // past or null value skips the cache.
            if (saveModel.KeepHotUntil != null && saveModel.KeepHotUntil > DateTime.UtcNow)
            {
                // The cache holds the Base64 form of the ciphertext, never the plaintext.
                await _hotCache.Store(saveModel.FileIdentifier, saveModel.EncryptedPayload.Base64Encode(), cancellationToken);
            }

            return new AddToSecureStorage { FileIdentifier = saveModel.FileIdentifier, ReceivingEndpointCount = null, IsDeferredSave = true };
        }

        async Task<AddToSecureStorage> ProcessSychronousSave(SaveModel saveModel, CancellationToken cancellationToken)
        {
            // Passing false records a synchronous store on the entity.
            var secureFile = await CreateSecureFileEntity(saveModel, cancellationToken, false);
            // The entity already exists before distribution starts, so a failure here leaves a
            // file record that may have no locations.
            var receivingEndpointCount = await _mediator.Send(new CreateFileEvent
            {
                Id = secureFile.Id,
                BackendIdentifier = saveModel.BackendIdentifier,
                EncryptedPayload = saveModel.EncryptedPayload,
                EndpointId = saveModel.EndpointId,
                DestinationGroup = saveModel.DestinationGroup,
                PayloadByteLength = saveModel.PayloadByteLength
            }, cancellationToken);

            // Checked only after CreateFileEvent returns, so if that send throws, the payload is
            // never cached.
            if (saveModel.KeepHotUntil != null && saveModel.KeepHotUntil > DateTime.UtcNow)
            {
                await _hotCache.Store(saveModel.FileIdentifier, saveModel.EncryptedPayload.Base64Encode(), cancellationToken);
            }

            // The count comes straight from CreateFileEvent's handler.
            return new AddToSecureStorage
            {
                FileIdentifier = saveModel.FileIdentifier,
                ReceivingEndpointCount = receivingEndpointCount,
                IsDeferredSave = false
            };
        }

        /// <summary>
        /// All checks run before any encryption or database write, and each failure throws a plain
        /// Exception.
        /// </summary>
        async Task ValidateCreateRequest(CreateFileCommand request, CancellationToken cancellationToken)
        {
            // A malformed value such as "abc" fails this check; the default from the command's
            // property initializer always passes.
            if (!Guid.TryParse(request.FileIdentifier, out _))
                throw new Exception("Invalid File Identifier Provided");

            // Searches existing SecureFiles rows for an identifier equal to the requested one. For
            // the default Guid.NewGuid value, a match would require a repeated GUID.
            if (_dbContext.SecureFiles.Any(_ => _.FileIdentifier.Equals(request.FileIdentifier)))
                throw new Exception("File Identifier already in use");

            // A null group skips the check; a group that is given must pass IsValidGroup.
            if (request.DestinationGroup != null && ! await IsValidGroup(request.DestinationGroup, cancellationToken))
                throw new Exception("Invalid or unknown group name");
        }

        /// <summary>
        /// deferredSave is recorded on the entity as StoredViaDeferredSave.
        /// </summary>
        async Task<SecureFile> CreateSecureFileEntity(SaveModel saveModel, CancellationToken cancellationToken, bool deferredSave)
        {
            // UploadedAt and LastChangedAt each read DateTime.UtcNow separately, so they may
            // differ by a few ticks.
            var secureFile = new SecureFile
            {
                EncryptionKey = saveModel.PayloadKey,
                FileHash = saveModel.FileHash,
                EncryptedFileHash = saveModel.EncryptedPayloadFileHash,
                CallingApplication = saveModel.RestrictToCallingApplication,
                FileIdentifier = saveModel.FileIdentifier,
                DeleteAfter = saveModel.DeleteAfter,
                UploadedAt = DateTime.UtcNow,
                LastChangedAt = DateTime.UtcNow,
                Group = saveModel.DestinationGroup,
                BackendIdentifier = saveModel.BackendIdentifier,
                EncryptionIV = saveModel.EncryptionIv,
                StoredViaDeferredSave = deferredSave,
                KeepHotUntil = saveModel.KeepHotUntil
            };

            _dbContext.SecureFiles.Add(secureFile);
            // The metadata rows below need secureFile.Id, so the file row is saved before they are
            // added.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // A null Metadata is replaced by an empty dictionary, so the loop simply does nothing.
            foreach (var metadata in saveModel.Metadata ?? new Dictionary<string, string>())
                _dbContext.SecureFileMetadata.Add(new SecureFileMetadata { SecureFileId = secureFile.Id, Key = metadata.Key, Value = metadata.Value });
            // Runs even when no metadata was added.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Callers use the returned entity's Id to refer to the stored file in the queued
            // command or the event.
            return secureFile;
        }
    }
}
