/*
 * Runs one pass of the background sync. Handle picks a batch of due files and loads all endpoints
 * and group memberships once, then passes each file in turn to SynchroniseSecureFile. That method
 * stamps the attempt, works out which endpoints should gain or lose a copy, drops those the
 * endpoint pool cannot reach, and hands the rest to RunSyncForSecureFile, which copies first and
 * removes second. Only the all-offline case and thrown exceptions go through
 * UpdateFailedSyncAttempts; a partly failed transfer only leaves IsFullySynchronised false. Every
 * method shares the one database context and saves after each step, so progress made before a
 * failure stays stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.SecureStorage.Queries;
using Broker.Domain.Entities;
using MediatR;
using Serilog;

namespace Broker.Application.BackgroundServices.Commands
{
    /// <summary>
    /// Brings each file's copies in line with its target endpoints (all endpoints, or its group's):
    /// copies are added where missing and removed where no longer wanted. Failed attempts push the
    /// next try back an hour, and MaxFailedSyncs of them block the file from sync.
    /// </summary>
    public class SyncFilesCommandHandler : IRequestHandler<SyncFilesCommand>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IFileSender _fileSender;
        private readonly IFileRemover _fileRemover;
        private readonly ISecureStorageEndpointPool _endpointPool;
        /// <summary>
        /// Read again for EndpointId and MaxFailedSyncs on every use; nothing is cached in this
        /// handler.
        /// </summary>
        private readonly ISettingRepository _settings;
        /// <summary>
        /// Used only to fetch the stored payload through GetPayloadAndOrMetadataQuery.
        /// </summary>
        private readonly IMediator _mediator;

        public SyncFilesCommandHandler(IApplicationDbContext dbContext, IFileSender fileSender, IFileRemover fileRemover,
            ISecureStorageEndpointPool endpointPool, ISettingRepository settings, IMediator mediator)
        {
            _dbContext = dbContext;
            _fileSender = fileSender;
            _fileRemover = fileRemover;
            _endpointPool = endpointPool;
            _settings = settings;
            _mediator = mediator;
        }

        public async Task Handle(SyncFilesCommand request, CancellationToken cancellationToken)
        {
            Log.Debug("Starting SyncFilesCommand");

            // Blocked files and files whose NextSyncAttemptAt is still in the future are skipped;
            // at most 100 a run, the longest-ago attempts first.
            var secureFiles = _dbContext.SecureFiles
                .Where(a => !a.PreventFutureSyncAttempts && (a.NextSyncAttemptAt == null || a.NextSyncAttemptAt <= DateTime.UtcNow))
                .OrderBy(a => a.LastSyncAttemptAt)
                .Take(100)
                .ToList();

            // Loaded once per run and shared by every file in the batch, so endpoint or group
            // changes made during a run take effect only on the next run.
            var endpoints = _dbContext.Endpoints.ToList();
            var endpointGroups = _dbContext.EndpointGroups.ToList();

            Log.Information("Considering {0} files for sync", secureFiles.Count);

            foreach (var secureFile in secureFiles)
            {
                // SynchroniseSecureFile catches its own exceptions, so one failing file does not
                // end the loop over the rest of the batch.
                await SynchroniseSecureFile(secureFile, endpoints, endpointGroups, request.DelayBetweenTransferSec, cancellationToken);

                // The same value also spaces the transfers inside RunSyncForSecureFile; zero or
                // less means no pause. Cancelling during this wait throws out of Handle.
                if (request.DelayBetweenTransferSec > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(request.DelayBetweenTransferSec), cancellationToken);
                }
            }

            Log.Debug("Finished SyncFilesCommand");
        }

        private async Task SynchroniseSecureFile(SecureFile secureFile, List<Endpoint> endpoints, List<EndpointGroup> endpointGroups, int delayBetweenTransferSec, CancellationToken cancellationToken)
        {
            Log.Debug("Processing file {0} for synchronisation", secureFile.FileIdentifier);

            try
            {
                // Saved before any other work, so even a file that then throws moves behind
                // untried files in the next run's ordering by LastSyncAttemptAt.
                secureFile.LastSyncAttemptAt = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync(cancellationToken);

                // With no Group the file targets every known endpoint; otherwise it targets only
                // members of groups whose name matches case-insensitively. A group with no members
                // gives an empty target list, so every stored copy is marked for removal.
                var targetEndpoints = string.IsNullOrEmpty(secureFile.Group)
                    ? endpoints.Select(m => m.ProfileIdentifier).ToList()
                    : endpointGroups.Where(m => m.Group.Name.Equals(secureFile.Group, StringComparison.OrdinalIgnoreCase)).Select(m => m.Endpoint.ProfileIdentifier).ToList();

                // Except below uses default string equality, so stored and target identifiers must
                // match in case exactly to count as the same endpoint.
                var actualEndpoints = _dbContext.SecureFileLocations.Where(m => m.SecureFileId == secureFile.Id).Select(m => m.Endpoint.ProfileIdentifier).ToList();

                // Example: target {A,B,C} and stored {B,D} give add {A,C} and remove {D}.
                var addToEndpoints = targetEndpoints.Except(actualEndpoints).ToList();
                var removeFromEndpoints = actualEndpoints.Except(targetEndpoints).ToList();

                // Having nothing to add or remove is the only way a file is marked synchronised
                // without a transfer; this path never touches FailedSyncAttempts.
                if (!addToEndpoints.Any() && !removeFromEndpoints.Any())
                {
                    Log.Debug("File with ID {0} is fully synchronised. No sync action required.", secureFile.Id);
                    secureFile.IsFullySynchronised = true;
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    return;
                }

                // Saved as false before any transfer starts, so a crash during a transfer leaves
                // the file marked out of sync.
                secureFile.IsFullySynchronised = false;
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Filtering comes after the flag is saved, so an offline target still leaves the
                // file out of sync and is tried again on a later run.
                addToEndpoints = await GetOnlineEndpoints(addToEndpoints);
                removeFromEndpoints = await GetOnlineEndpoints(removeFromEndpoints);

                // Example: add {A}, remove {} with A offline gives two empty lists, so this counts
                // as a failed attempt and pushes the next try back an hour.
                if (!addToEndpoints.Any() && !removeFromEndpoints.Any())
                {
                    Log.Information("All remote endpoints offline. Sync cancelled.");
                    await UpdateFailedSyncAttempts(secureFile, cancellationToken);
                    return;
                }

                // True only when the payload was fetched and every addition succeeded.
                secureFile.IsFullySynchronised = await RunSyncForSecureFile(secureFile, addToEndpoints, removeFromEndpoints, delayBetweenTransferSec, cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing file during sync");
                await UpdateFailedSyncAttempts(secureFile, cancellationToken);
            }
        }

        /// <summary>
        /// Each identifier is looked up in the pool case-insensitively; one with no pool entry
        /// counts as offline. Input order is kept in the result.
        /// </summary>
        private async Task<List<string>> GetOnlineEndpoints(List<string> profileIdentifiers)
        {
            var onlineEndpoints = new List<string>();
            foreach (var profileIdentifier in profileIdentifiers)
            {
                var endpoint = _endpointPool.GetEndpoints().FirstOrDefault(m => m.ProfileIdentifier.Equals(profileIdentifier, StringComparison.OrdinalIgnoreCase));
                if (endpoint != null && await endpoint.IsEndpointOnline(false))
                {
                    onlineEndpoints.Add(profileIdentifier);
                    continue;
                }

                Log.Error("Remote endpoint {0} is not online and has been removed from the sync targets for this run", profileIdentifier);
            }

            return onlineEndpoints;
        }

        /// <summary>
        /// Returns false when the payload cannot be fetched or any single transfer fails. Failed
        /// removals do not change the result.
        /// </summary>
        private async Task<bool> RunSyncForSecureFile(SecureFile secureFile, List<string> addToEndpoints, List<string> removeFromEndpoints, int delayBetweenTransferSec, CancellationToken cancellationToken)
        {
            var isSyncSuccessful = true;

            if (addToEndpoints.Any())
            {
                // The encrypted payload as the endpoints hold it; the file's own calling
                // application passes the restriction check.
                var recalledFile = await _mediator.Send(new GetPayloadAndOrMetadataQuery
                {
                    Id = secureFile.FileIdentifier,
                    CallApplication = secureFile.CallingApplication,
                    IncludePayload = true,
                    DecryptPayload = false
                }, cancellationToken);

                // Returning here also skips every removal for this run.
                if (recalledFile == null || string.IsNullOrEmpty(recalledFile.Payload))
                {
                    Log.Error("Unable to retrieve payload from cold storage");
                    return false;
                }

                foreach (var profileIdentifier in addToEndpoints)
                {
                    // The in-flight row lets the receiving endpoint's third-leg check accept the
                    // transfer; it exists only while the transfer runs.
                    var inflightFile = new InflightFile { FileHash = secureFile.EncryptedFileHash, ProfileId = profileIdentifier };
                    _dbContext.InflightFiles.Add(inflightFile);
                    await _dbContext.SaveChangesAsync(cancellationToken);

                    try
                    {
                        // The payload goes out still encrypted, along with this node's own
                        // EndpointId setting and the target's profile identifier.
                        var receiver = await _fileSender.AddToSingleSecureStorageEndpoint(recalledFile.Payload, secureFile.BackendIdentifier, secureFile.EncryptedFileHash, _settings.GetSetting("EndpointId").Value, profileIdentifier);
                        // A null receiver becomes an exception so it takes the same warning path
                        // as a thrown error.
                        if (receiver == null)
                        {
                            throw new Exception("Unable to transfer to remote endpoint");
                        }

                        // The location row needs the Endpoint row's key, so the identifier is
                        // looked up in the database rather than the pool.
                        var endpoint = _dbContext.Endpoints.Single(m => m.ProfileIdentifier.Equals(profileIdentifier));
                        _dbContext.SecureFileLocations.Add(new SecureFileLocation { SecureFileId = secureFile.Id, EndpointId = endpoint.Id, TransferedAt = DateTime.UtcNow });
                    }
                    catch (Exception ex)
                    {
                        // One failed target does not stop the remaining targets.
                        Log.Warning(ex, "Unable to sync file with ID > {0} < to > {1} <", secureFile.Id, profileIdentifier);
                        isSyncSuccessful = false;
                    }
                    finally
                    {
                        // Runs on success and failure alike; this save also commits the location
                        // row added in the try block.
                        _dbContext.InflightFiles.Remove(inflightFile);
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }

                    if (delayBetweenTransferSec > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delayBetweenTransferSec), cancellationToken);
                    }
                }
            }

            // Removals run after all additions, so a file moving between endpoints is placed on the
            // new ones before it is taken off the old ones.
            foreach (var profileIdentifier in removeFromEndpoints)
            {
                try
                {
                    // Each endpoint gets its own remover call, so a stored location is dropped
                    // only when the call for that endpoint returned without throwing.
                    await _fileRemover.Remove(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, new List<string> { profileIdentifier }, cancellationToken);

                    // This file's rows are loaded first and then matched in memory,
                    // case-insensitively; First throws when no row matches, which the catch below
                    // logs.
                    var storedLocation = _dbContext.SecureFileLocations.Where(m => m.SecureFileId == secureFile.Id).ToList()
                        .First(m => m.Endpoint.ProfileIdentifier.Equals(profileIdentifier, StringComparison.OrdinalIgnoreCase));
                    _dbContext.SecureFileLocations.Remove(storedLocation);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    // The location row stays in place, so the next run computes the same removal
                    // and tries it again.
                    Log.Error(ex, "Unable to remove file with hash {0} from endpoint {1}", secureFile.FileHash, profileIdentifier);
                }
            }

            return isSyncSuccessful;
        }

        private async Task UpdateFailedSyncAttempts(SecureFile secureFile, CancellationToken cancellationToken)
        {
            Log.Information("Updating failed transfer count for secure file with ID {0}", secureFile.Id);

            // Example: with MaxFailedSyncs 3 and a count of 2, this failure makes it 3, sets the
            // next try an hour out, and blocks the file.
            secureFile.FailedSyncAttempts++;
            // The delay is a fixed hour, not growing with the count.
            secureFile.NextSyncAttemptAt = DateTime.UtcNow.AddHours(1);

            // With MaxFailedSyncs 5, the fifth failure blocks the file from every later run.
            if (secureFile.FailedSyncAttempts >= Convert.ToInt32(_settings.GetSetting("MaxFailedSyncs").Value))
            {
                // Once set, Handle's query never selects the file again; this handler never clears
                // the flag.
                secureFile.PreventFutureSyncAttempts = true;
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
