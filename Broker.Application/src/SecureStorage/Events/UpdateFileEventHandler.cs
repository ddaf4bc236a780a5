/*
 * Applies an update to a stored file record. It checks that the file exists and that the caller's
 * application matches, and can push a new encrypted payload to endpoints. It then refreshes the
 * record's fields and replaces its metadata. For a payload update, it stores the new copy first,
 * and only after that asks DeleteFileEvent to drop the old copies, records new locations and sends
 * billing data. Several SaveChangesAsync calls run in sequence, so a later failure leaves earlier
 * steps committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.core.Interfaces;
using Broker.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.SecureStorage.Events
{
    public class UpdateFileEventHandler : IRequestHandler<UpdateFileEvent, bool>
    {
        private readonly IFileSender _fileSender;
        private readonly IApplicationDbContext _dbContext;
        private readonly ISettingRepository _settingRepository;
        private readonly IAtlasClient _atlasClient;
        private readonly IEncryptionService _encryptionService;
        private readonly IMediator _mediator;

        public UpdateFileEventHandler(
            IFileSender fileSender, 
            IApplicationDbContext dbContext,
            ISettingRepository settingRepository,
            IAtlasClient atlasClient,
            IEncryptionService encryptionService,
            IMediator mediator)
        {
            _fileSender = fileSender;
            _dbContext = dbContext;
            _settingRepository = settingRepository;
            _atlasClient = atlasClient;
            _encryptionService = encryptionService;
            _mediator = mediator;
        }

        /// <summary>
        /// Returns false for an unknown file or a mismatched calling application, with nothing
        /// saved; otherwise returns the payload result, or true when no payload was sent.
        /// </summary>
        public async Task<bool> Handle(UpdateFileEvent notification, CancellationToken cancellationToken)
        {
            Serilog.Log.Information("Updating file {0}", notification.FileIdentifier);

            var success = true;
            var secureFile = await _dbContext.SecureFiles
                .FirstOrDefaultAsync(s => s.FileIdentifier.Equals(notification.FileIdentifier), cancellationToken);
            
            if(secureFile == null)
            {
                Serilog.Log.Error("Unrecognised File {0}", notification.FileIdentifier);
                return false;
            }

            // A null stored CallingApplication lets any caller through; otherwise the values must
            // match exactly, so stored "A" with "B" or null is rejected.
            if(secureFile.CallingApplication != null && !secureFile.CallingApplication.Equals(notification.RestrictToCallingApplication))
            {
                // This is not the application that is supposed to update the file
                return false;
            }

            // An empty EncryptedPayload skips storage entirely, and only the timestamp, calling
            // application and keep-hot fields change.
            if(!string.IsNullOrEmpty(notification.EncryptedPayload))
            {
                success = await UpdatePayload(secureFile, notification, cancellationToken);
            }
            
            secureFile.LastChangedAt = DateTime.UtcNow;
            // Overwritten with the incoming value after the check passes, whatever it is, and this
            // governs the check on the next update.
            secureFile.CallingApplication = notification.RestrictToCallingApplication;
            secureFile.KeepHotUntil = notification.KeepHotUntil;

            // Also commits the hash, IV and backend fields set inside UpdatePayload. It runs even
            // when that returned false.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Null or empty metadata keeps the existing rows; any entries replace all of them.
            if(notification.Metadata != null && notification.Metadata.Any())
            {
                Serilog.Log.Information("Updating metadata for {0}", notification.FileIdentifier);

                // Remove current metadata 
                var currentMetadata = _dbContext.SecureFileMetadata.Where(s => s.SecureFileId == secureFile.Id);
                foreach(var current in currentMetadata)
                {
                    _dbContext.SecureFileMetadata.Remove(current);
                }
                // Deletions are committed before the new rows are added, so a failure while adding
                // leaves the file with no metadata.
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Set new metadata
                foreach(var metadata in notification.Metadata)
                {
                    var secureFileMetadata = new SecureFileMetadata()
                    {
                        SecureFileId = secureFile.Id,
                        Key = metadata.Key,
                        Value = metadata.Value
                    };

                    _dbContext.SecureFileMetadata.Add(secureFileMetadata);
                }
                await _dbContext.SaveChangesAsync(cancellationToken);
            }

            Serilog.Log.Information("Finished updating {0}", notification.FileIdentifier);
            return success;
        }

        private async Task<bool> UpdatePayload(SecureFile secureFile, UpdateFileEvent notification, CancellationToken cancellationToken)
        {
            // A fresh backend identifier is used for the new copy and is written to the record
            // only after storage succeeds.
            var backendIdentifier = _fileSender.GenerateBackendIdentifier();
            var endpointId = _settingRepository.GetSetting("EndpointId").Value;

            Serilog.Log.Information("Storing new data in cold storage {0}", notification.FileIdentifier);
            var receivingEndpoints = await _fileSender.Store(notification.EncryptedPayload, backendIdentifier, endpointId, notification.DestinationGroup, cancellationToken);

            // With no endpoints, the method returns before the old copies are deleted or any
            // hashes change, so the record still describes the previous payload.
            if(receivingEndpoints.Count == 0)
            {
                // Requested a destination group that didn't exist?! or network issue
                return false;
            }

            Serilog.Log.Information("Removing from cold storage {0}", secureFile.FileHash);
            // Old copies are removed only after the new one is stored, so some copy exists
            // throughout.
            int removedFromEndpointsCount = await _mediator.Send(new DeleteFileEvent { 
                Identifier = secureFile.FileIdentifier,
                IsUpdate = true
            }, cancellationToken);      

            // Add new file locations
            foreach (var receivingEndpoint in receivingEndpoints)
            {
                // Endpoints are matched by profile identifier; unmatched ones get no location row,
                // yet they still count toward billing below.
                var endpoint = _dbContext.Endpoints.FirstOrDefault(_ => _.ProfileIdentifier.Equals(receivingEndpoint.ProfileIdentifier));
                if (endpoint == null)
                    continue;
                
                var secureFileLocation = new SecureFileLocation()
                {
                    SecureFileId = secureFile.Id,
                    EndpointId = endpoint.Id,
                    TransferedAt = DateTime.UtcNow
                };

                _dbContext.SecureFileLocations.Add(secureFileLocation);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);

            // Update hashes and remote names
            secureFile.FileHash = notification.FileHash;
            secureFile.EncryptedFileHash = notification.EncryptedFileHash;
            secureFile.BackendIdentifier = backendIdentifier;
            secureFile.EncryptionIV = notification.EncryptionIv;

            // Each call gets its own GUID batch identifier. The count is the number of stored
            // endpoints, not the number of recorded locations.
            await _mediator.Send(new SendBillingDataEvent
            {
                BatchIdentifier = Guid.NewGuid().ToString(),
                PayloadBytes = notification.PayloadBytes,
                ReceivingEndpointCount = receivingEndpoints.Count()
            }, cancellationToken);

            // The early return makes the Count test hold here, so the result depends on the delete
            // count: 3 endpoints with 0 returned gives true, 2 returned gives false, even though
            // the new data is already stored.
            return receivingEndpoints.Count > 0 && removedFromEndpointsCount == 0;
        }
    }
}
