/*
 * Keeps an encrypted copy of each stored payload on remote cold storage endpoints and tracks it in
 * database rows for files, metadata, locations, endpoints, groups, sessions and in-flight
 * transfers. Adding or updating a file works in this order: encrypt, hash, store, record billing
 * (posted or queued as a delayed call), then write a location row for each receiver that has a
 * local Endpoint row. A periodic sync pass compares each due file's targets with where it is
 * stored. The targets are every endpoint, or the members of the file's group. The pass then copies
 * or removes payloads, backing off an hour after failures until a configured limit blocks the
 * file. Subscribe and unsubscribe manage endpoints and group membership, then delete groups left
 * without members.
 */
using Broker.core.Enums;
using Broker.core.Extensions;
using Broker.core.Interfaces;
using Broker.core.Models;
using Broker.core.Services;
using Broker.database;
using Broker.database.Entities;
using Broker.services;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.core.Interfaces.Concrete
{
    /// <summary>
    /// Holds no state beyond the injected services and repositories, so each public method reads
    /// what it needs from the database on every call.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly IColdStorageService _coldStorageService;
        private readonly IEncryptionService _encryptionService;
        private readonly IAtlasClient _atlasClient;
        private readonly ISettingRepository _settings;
        /// <summary>
        /// Receives billing posts that the Atlas client reported as not delivered, stored with a
        /// call name and the serialized JSON body.
        /// </summary>
        private readonly IDatabaseRepository<AtlasDelayedCall> _atlasDelayedCallRepository;
        private readonly IDatabaseRepository<SecureFile> _secureFileRepository;
        private readonly IDatabaseRepository<SecureFileMetadata> _secureFileMetadataRepository;
        /// <summary>
        /// Rows linking a secure file to each endpoint that holds a copy; retrieval, removal and
        /// sync all derive a file's current endpoints from these rows.
        /// </summary>
        private readonly IDatabaseRepository<SecureFileLocation> _secureFileLocations;
        private readonly IDatabaseRepository<Session> _sessionRepository;
        private readonly IDatabaseRepository<Endpoint> _endpointRepository;
        private readonly IDatabaseRepository<Group> _groupsRepository;
        private readonly IDatabaseRepository<EndpointGroup> _endpointGroupsRepository;
        /// <summary>
        /// RunSyncForSecureFile creates one of these before each push to an endpoint and deletes it
        /// afterwards; IsFileInFlight looks them up.
        /// </summary>
        private readonly IDatabaseRepository<InflightFile> _inflightFiles;


        public UnitOfWork(DatabaseContext db, 
            IColdStorageService coldStorageService, 
            IEncryptionService encryptionService,
            IAtlasClient atlasClient,
            ISettingRepository settings,
            IDatabaseRepository<AtlasDelayedCall> atlasDelayedCallRepository,
            IDatabaseRepository<SecureFile> secureFileRepository,
            IDatabaseRepository<SecureFileMetadata> secureFileMetadataRepository,
            IDatabaseRepository<SecureFileLocation> secureFileLocations,
            IDatabaseRepository<Session> sessionRepository,
            IDatabaseRepository<Endpoint> endpointRepository,
            IDatabaseRepository<Group> groupsRepository,
            IDatabaseRepository<EndpointGroup> endpointGroupsRepository,
            IDatabaseRepository<InflightFile> inflightFiles)
        {
            _coldStorageService = coldStorageService;
            _encryptionService = encryptionService;
            _atlasClient = atlasClient;
            _settings = settings;
            _atlasDelayedCallRepository = atlasDelayedCallRepository;
            _secureFileRepository = secureFileRepository;
            _secureFileMetadataRepository = secureFileMetadataRepository;
            _secureFileLocations = secureFileLocations;
            _sessionRepository = sessionRepository;
            _endpointRepository = endpointRepository;
            _groupsRepository = groupsRepository;
            _endpointGroupsRepository = endpointGroupsRepository;
            _inflightFiles = inflightFiles;
        }

        /// <summary>
        /// Looks a file up by its public identifier, checks the caller and the known locations,
        /// then optionally fetches and decrypts the payload and loads the metadata. Each failure
        /// case ends differently. An unknown id gives a RecalledFile carrying only an Error. A
        /// caller mismatch gives null. No locations, or a payload that is unavailable or cannot be
        /// decrypted, throws.
        /// </summary>
        public async Task<RecalledFile> GetFromSecureStorage(string id, string callingApplication, bool includeMetadata, bool includePayload)
        {
            Log.Debug("Retrieving file {0} from cold storage", id);

            // SingleOrDefault throws if more than one row shares the identifier, so identifiers
            // are expected to be unique.
            var secureFile = _secureFileRepository.Read(s => s.FileIdentifier.Equals(id)).SingleOrDefault();

            if (secureFile == null)
            {
                Log.Error("Unrecognised File {0}", id);

                return new RecalledFile
                {
                    Error = "Unrecognised File"
                };
            }

            var secureFileLocations = _secureFileLocations.Read(m => m.SecureFileId.Equals(secureFile.Id)).ToList();

            // A file stored without a calling application is readable by any caller; otherwise the
            // name must match exactly, case-sensitively, and a mismatch returns null instead of an
            // error object.
            if(!string.IsNullOrEmpty(secureFile.CallingApplication) && !secureFile.CallingApplication.Equals(callingApplication))
            {
                return null;
            }

            // ToList never returns null, so in practice this fires only when the file has no
            // location rows at all.
            if(secureFileLocations == null || !secureFileLocations.Any())
            {
                throw new Exception("No storage locations for this file");
            }


            // Endpoints is the number of location rows, not the number that answered; payload and
            // metadata are filled in below only when requested.
            RecalledFile recalledFile = new RecalledFile
            {
                CallingApplication = callingApplication,
                DeleteAfter = secureFile.DeleteAfter,
                Endpoints = secureFileLocations.Count(),
                LastChangedAt = secureFile.LastChangedAt,
                UploadedAt = secureFile.UploadedAt
            };


            if (includePayload)
            {
                Log.Debug("Attempting to retrieve file with backend identifier {0} and encrypted file hash {1} from any of these endpoints {2}", secureFile.BackendIdentifier, secureFile.EncryptedFileHash, string.Join(",", secureFileLocations.Select(m => m.Endpoint.ProfileIdentifier).ToList()));

                // Cold storage is given every endpoint holding the file and returns one payload
                // together with the profile it came from; a null result is reported as temporarily
                // unavailable.
                var payload = await _coldStorageService.RetrieveFromSecureStorage(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, secureFileLocations.Select(m => m.Endpoint.ProfileIdentifier).ToList());

                if (payload == null)
                {
                    throw new Exception("Payload not available. Try again later.");
                }

                Log.Debug("Payload received from {0}", payload.ProfileIdentifier);

                try
                {
                    // The returned Data is decoded from Base64 and then read as UTF-8 to recover
                    // the encrypted string, which is decrypted with the file's own key.
                    var bytes = Convert.FromBase64String(payload.Data);
                    var encString = Encoding.UTF8.GetString(bytes);

                    Log.Debug("Decoded encrypted payload of {0} characters", encString.Length);

                    var decryptedPayload = _encryptionService.Decrypt(encString, new string[] { secureFile.EncryptionKey });

                    Log.Debug("Decrypted payload for file {0}", id);

                    recalledFile.Payload = decryptedPayload;
                    recalledFile.RetrievedFromEndpoint = payload.ProfileIdentifier;
                }
                catch (Exception ex)
                {
                    // Any failure in decoding or decrypting, including invalid Base64, is logged
                    // with its detail and replaced by a generic exception whose message does not
                    // carry the original cause.
                    Log.Error(ex, "Unable to decrypt payload");

                    throw new Exception("Unable to decrypt payload");
                }
            }

            if (includeMetadata)
            {
                var metadata = new Dictionary<string, string>();

                var secureFileMetadata = _secureFileMetadataRepository.Read(s => s.SecureFileId == secureFile.Id);

                foreach (var metadataItem in secureFileMetadata)
                {
                    // Keys come straight from the metadata rows; Dictionary.Add throws if two rows
                    // for this file share a key.
                    metadata.Add(metadataItem.Key, metadataItem.Value);
                }

                recalledFile.Metadata = metadata;
            }

            return recalledFile;
        }

        /// <summary>
        /// Encrypts the payload with a fresh key and IV under a new backend name and hands it to
        /// cold storage for the local endpoint and group. Billing, the file row, its metadata and
        /// the location rows are written only if at least one endpoint received it. Returns null
        /// when no endpoint accepted the file. Otherwise it returns the new public identifier and
        /// the number of location rows written, which is lower than the receiver count when a
        /// receiver has no local Endpoint row.
        /// </summary>
        public async Task<AddToSecureStorage> AddToSecureStorage(string payload, Dictionary<string, string> metadata, string restrictToCallingApplication, DateTime? deleteAfter, string group)
        {
            // The random GUID string is the file's encryption key; billing gets a batch reference
            // of its own.
            var payloadKey = Guid.NewGuid().ToString();
            // The backend identifier names the stored object on the endpoints and is separate from
            // the public file identifier generated further down.
            var backendIdentifier = GenerateBackendIdentifier();
            var encryptionIv = _encryptionService.GenerateEncodedRandomEntropy();
            var encryptedPayload = _encryptionService.Encrypt(payload, new string[] {payloadKey}, encryptionIv);

            // Two hashes are kept: the plaintext hash and the hash of the encrypted text, which
            // retrieval and removal pass to cold storage along with the backend identifier.
            var filehash = payload.ComputeSha256Hash();
            var encryptedPayloadFileHash = encryptedPayload.ComputeSha256Hash();

            var localEndpointId = _settings.GetSetting("EndpointId").Value;

            var receivingEndpoints = await _coldStorageService.AddToSecureStorage(encryptedPayload, backendIdentifier, localEndpointId, group);

            // When nothing was stored, no database rows are created and no billing is sent.
            if(!receivingEndpoints.Any())
            {
                return null;
            }

            // Billing uses the plaintext length in characters and the number of receivers and runs
            // before the file row exists; SendBillingData catches its own exceptions, so a billing
            // problem does not stop the upload.
            SendBillingData(Guid.NewGuid().ToString(), payload.Length, receivingEndpoints.Count());

            var fileIdentifer = Guid.NewGuid().ToString();

            var secureFile = new SecureFile 
                                { 
                                    EncryptionKey = payloadKey,
                                    FileHash = filehash,
                                    EncryptedFileHash = encryptedPayloadFileHash,
                                    CallingApplication = restrictToCallingApplication,
                                    FileIdentifier = fileIdentifer,
                                    DeleteAfter = deleteAfter,
                                    UploadedAt = DateTime.UtcNow,
                                    LastChangedAt = DateTime.UtcNow,
                                    Group = group,
                                    BackendIdentifier = backendIdentifier,
                                    EncryptionIV = encryptionIv
                                };

            // The metadata and location rows below use secureFile.Id as their foreign key, so they
            // are written only after this Create.
            await _secureFileRepository.Create(secureFile);

            if(metadata != null)
            {
                foreach (var metadataItem in metadata)
                {
                    var secureFileMetadata = new SecureFileMetadata
                    {
                        SecureFileId = secureFile.Id,
                        Key = metadataItem.Key,
                        Value = metadataItem.Value
                    };

                    await _secureFileMetadataRepository.Create(secureFileMetadata);
                }
            }

            // Counts only receivers matched to a local Endpoint row; for example, three receivers
            // of which one is unknown locally gives a count of 2.
            int receivingEndpointCount = 0;

            foreach (var receivingEndpoint in receivingEndpoints)
            {
                // Matching is by exact profile identifier; a receiver without a local row is
                // skipped without logging.
                var endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(receivingEndpoint.ProfileIdentifier)).FirstOrDefault();

                if(endpoint != null)
                {
                    var secureFileLocation = new SecureFileLocation
                    {
                        SecureFileId = secureFile.Id,
                        EndpointId = endpoint.Id,
                        TransferedAt = DateTime.UtcNow
                    };

                    await _secureFileLocations.Create(secureFileLocation);
                    receivingEndpointCount++;
                }

            }

            return new AddToSecureStorage
            {
                FileIdentifier = fileIdentifer,
                ReceivingEndpointCount = receivingEndpointCount
            };
        }

        /// <summary>
        /// Posts one storage billing event to Atlas. When the post reports failure, the same object
        /// is stored as a delayed call named BillingAdditional. Every exception is logged and
        /// swallowed, so callers continue whatever the outcome.
        /// </summary>
        private void SendBillingData(string batchIdentifier, int payloadBytes, int receivingEndpointCount)
        {
            try
            {
                // Quantity is the payload length as text, and the description ends with the
                // receiver count followed by CSEP; for example, 3 receivers gives a description
                // ending in #3CSEP.
                var billingData = new
                {
                    ServiceOwnerId = _settings.GetSetting("EndpointId").Value,     // Service Owner ID
                    EventCode = "BDTSTO",                                           // Event Code
                    Quantity = payloadBytes.ToString(),                             // Qty/Unit
                    EventDescription = "Broker data transfer (storage/bytes) #" +
                       receivingEndpointCount.ToString() + "CSEP",                  // Event description
                    EventReference1 = batchIdentifier                               // Event Reference 1 (unique reference, batch identifier for BDT)
                };

                // Only a false return queues the delayed call; an exception thrown by the post
                // skips the queue and is just logged below.
                if (!_atlasClient.PostBillingData(billingData))
                {
                    // Schedule for later if Atlas is down or otherwise unavailable
                    _atlasDelayedCallRepository.Create(new AtlasDelayedCall
                    {
                        CreatedDate = DateTime.UtcNow,
                        CallName = "BillingAdditional",
                        CallData = JsonConvert.SerializeObject(billingData)
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing billing data");
            }
        }

        /// <summary>
        /// Records a session with its start time in UTC and returns the database id assigned on
        /// create, which CompleteSession takes later; the caller's identifier is stored but not
        /// used for lookups here.
        /// </summary>
        public async Task<int> AddSession(string id, string callApplication, string ipAddress)
        {
            var newSession = new Session
            {
                Identifier = id,
                CallingApplication = callApplication,
                IpAddress = ipAddress,
                StartedAt = DateTime.UtcNow
            };

            await _sessionRepository.Create(newSession);

            return newSession.Id;
        }

        /// <summary>
        /// Stamps the completion time; until this runs the session counts as open in IsSessionOpen.
        /// </summary>
        public async Task CompleteSession(int id)
        {
            var sessionToComplete = await _sessionRepository.Read(id);

            sessionToComplete.CompletedAt = DateTime.UtcNow;

            await _sessionRepository.Update(sessionToComplete);
        }

        /// <summary>
        /// Registers or refreshes a subscribing endpoint and makes its group membership match the
        /// given list. The checks run in this order: subscriptions enabled, profile known to Atlas,
        /// password hash correct. Each failed check throws before anything is written. Groups left
        /// without members are deleted at the end.
        /// </summary>
        public async Task SubscribeToBroker(string profileIdentifer, List<string> groups, string passwordHash)
        {
            Log.Debug("Checking subscribers are enabled");

            // The setting text must parse as a boolean; Convert.ToBoolean throws on any other
            // text.
            if (!Convert.ToBoolean(_settings.GetSetting("EnableSubscribers").Value))
            {
                throw new Exception("Not currently accepting new subscribers");
            }

            Log.Debug("Checking profile identifier with Atlas");

            if (_atlasClient.RetrieveProfile(profileIdentifer) == null)
            {
                throw new Exception("Unknown profile");
            }

            Log.Debug("Validating password");

            // Password is just a simple check for now
            var subscriberPasswordHash = _settings.GetSetting("SubscriberPassword").Value.ComputeSha256Hash();

            if (!passwordHash.Equals(subscriberPasswordHash))
            {
                throw new Exception("Invalid password");
            }

            Log.Information("Adding subscribed endpoint & its groups");

            // An existing endpoint is reused as it is; resubscribing does not reset its IsOnline
            // flag or subscription time.
            var endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(profileIdentifer)).FirstOrDefault();
            if (endpoint == null)
            {
                endpoint = new Endpoint
                {
                    ProfileIdentifier = profileIdentifer,
                    SubscribedAtUtc = DateTime.UtcNow,
                    IsOnline = true
                };

                await _endpointRepository.Create(endpoint);
            }

            if (groups != null)
            {
                Log.Debug("Adding endpoint to groups");

                // Iterates a copy because empty names are removed from the list itself, which then
                // decides which memberships to drop below; the removal changes the caller's list
                // too.
                foreach (var groupName in groups.ToList())
                {
                    if(string.IsNullOrEmpty(groupName))
                    {
                        groups.Remove(groupName);
                    }
                    else
                    { 
                        // Group names match exactly here, whereas sync compares a file's group
                        // with member group names ignoring case.
                        var group = _groupsRepository.Read(m => m.Name.Equals(groupName)).FirstOrDefault();

                        if (group == null)
                        {
                            group = new Group
                            {
                                Name = groupName
                            };

                            await _groupsRepository.Create(group);
                        }

                        // An existing membership is left alone, so repeating a subscribe adds no
                        // duplicate rows.
                        if (!_endpointGroupsRepository.Read(m => m.GroupId.Equals(group.Id) && m.EndpointId.Equals(endpoint.Id)).Any())
                        {
                            var endpointGroup = new EndpointGroup
                            {
                                EndpointId = endpoint.Id,
                                GroupId = group.Id
                            };

                            await _endpointGroupsRepository.Create(endpointGroup);
                        }
                    }
                }

                Log.Debug("Removing endpoint from groups that it no longer wants to be part of");

                // Every membership whose group name is not in the cleaned list is dropped; for
                // example, current groups A and B with a request for B and C keeps B, adds C and
                // removes A.
                var endpointGroups = _endpointGroupsRepository.Read(m => m.EndpointId.Equals(endpoint.Id) && !groups.Contains(m.Group.Name)).ToList();

                foreach (var endpointGroup in endpointGroups)
                {
                    await _endpointGroupsRepository.Delete(endpointGroup.Id);
                }
            }
            else
            {
                // A null list means leaving every group; an empty list reaches the branch above
                // and ends with the same result.
                var unsubscribedGroups = _endpointGroupsRepository.Read(m => m.EndpointId.Equals(endpoint.Id)).ToList();

                foreach(var unsubscribedEndpoint in unsubscribedGroups)
                {
                    await _endpointGroupsRepository.Delete(unsubscribedEndpoint.Id);
                }
            }

            // Runs after the membership deletes so that groups that lost their last member here
            // are removed as well.
            await RemoveOrphanedGroups();
        }

        /// <summary>
        /// One sync pass takes up to 100 files that are not blocked and whose next attempt time is
        /// unset or due, and synchronises them one at a time with a pause between files. Endpoints
        /// and memberships are loaded once per pass, so changes made during the pass are not seen
        /// until the next one.
        /// </summary>
        public async Task SyncColdStorageEndpoints(int delayBetweenTransferSec = 1)
        {
            Log.Debug("Starting SyncColdStorageEndpoints");

            var candidateFiles = _secureFileRepository.Read()
                                .Where(
                                        a => 
                                            a.PreventFutureSyncAttempts == false &&
                                            (a.NextSyncAttemptAt == null || a.NextSyncAttemptAt <= DateTime.UtcNow));

            // Each processed file has LastSyncAttemptAt stamped before its work, so files
            // attempted longest ago are taken ahead of recently tried ones in later passes.
            var secureFiles = candidateFiles
                                .OrderBy(a => a.LastSyncAttemptAt)
                                .Take(100)
                                .ToList();

            var endpoints = _endpointRepository.Read().ToList();
            var endpointGroups = _endpointGroupsRepository.Read().ToList();

            // Counting candidateFiles evaluates the filter a second time, now against the total
            // rather than the 100 taken.
            Log.Information("Considering {0} files to for sync of {1} avaliable files", secureFiles.Count, candidateFiles.Count());

            Log.Debug("Considering secure files with IDs: {0}", string.Join(',', secureFiles.Select(a => a.FileIdentifier)));

            foreach (var secureFile in secureFiles)
            {
                await SyncroniseSecureFile(secureFile, endpoints, endpointGroups, delayBetweenTransferSec);

                // With the default of one second, a batch of 100 files spends at least 100 seconds
                // in these pauses alone, on top of the per-endpoint pauses inside each file's
                // sync.
                if (delayBetweenTransferSec > 0)
                {
                    Log.Debug("SyncColdStorageEndpoints waiting {0} seconds before processing next file", delayBetweenTransferSec);
                    await Task.Delay(TimeSpan.FromSeconds(delayBetweenTransferSec));
                }
            }

            Log.Debug("Finished SyncColdStorageEndpoints");

            // Forces a full collection after a pass that has held decrypted payloads and their
            // re-encrypted copies in memory.
            GC.Collect();
        }

        /// <summary>
        /// Works out where one file should be stored, compares that with its location rows, and
        /// copies to or removes from the online endpoints in the difference. Returns false only
        /// when an exception escapes. If every endpoint is offline it still returns true but adds a
        /// failure; if a transfer is partial it returns true but marks the file not fully
        /// synchronised.
        /// </summary>
        private async Task<bool> SyncroniseSecureFile(SecureFile secureFile, List<Endpoint> endpoints, List<EndpointGroup> endpointGroups, int delayBetweenTransferSec)
        {
            Log.Debug("Processing file {0} for synchronisation", secureFile.FileIdentifier);

            try
            {
                // Update last sync attempt time
                await UpdateLastSyncAttemptTime(secureFile);

                var targetEndpoints = new List<string>();

                // A file without a group targets every known endpoint; a grouped file targets the
                // members of the group whose name matches ignoring case.
                if (string.IsNullOrEmpty(secureFile.Group))
                {
                    targetEndpoints = endpoints.Select(m => m.ProfileIdentifier).ToList();
                }
                else
                {
                    targetEndpoints = endpointGroups
                                            .Where(m => m.Group.Name.Equals(secureFile.Group, StringComparison.OrdinalIgnoreCase))
                                            .Select(m => m.Endpoint.ProfileIdentifier).ToList();
                }

                var actualEndpoints = _secureFileLocations.Read(m => m.SecureFileId.Equals(secureFile.Id))
                                        .Select(m => m.Endpoint.ProfileIdentifier)
                                        .ToList();

                // Set differences by profile identifier, case-sensitive; for example, targets A, B
                // and C with the file stored on B and D gives additions A and C and removal D.
                var addToEndpoints = targetEndpoints.Except(actualEndpoints).ToList();
                var removeFromEndpoints = actualEndpoints.Except(targetEndpoints).ToList();

                if (!addToEndpoints.Any() && !removeFromEndpoints.Any())
                {
                    Log.Debug("File with ID {0} is fully synchronised. No sync action required.", secureFile.Id);

                    // Update fully synchronised state to capture records that are not 
                    // fully sychronised for some reason but otherwise would not ne considered for sync
                    secureFile.IsFullySynchronised = true;
                    await _secureFileRepository.Update(secureFile);

                    return true;
                }

                Log.Debug("File with ID {0} will be added to {1} endpoints, and removed from {2} endpoints.", secureFile.Id, addToEndpoints.Count, removeFromEndpoints.Count);

                // Update fully synchronised state to known state
                secureFile.IsFullySynchronised = false;
                await _secureFileRepository.Update(secureFile);

                // Health check endpoints that were disconnected that we are about to try to use
                Log.Debug("Checking remote endpoints are online before sync");

                // Both lists are filtered in place by a live check through cold storage; offline
                // endpoints are dropped only for this run and are recomputed on the next pass.
                addToEndpoints = await GetOnlineEndpoints(addToEndpoints);
                removeFromEndpoints = await GetOnlineEndpoints(removeFromEndpoints);

                // The file gets a failure mark and a one-hour delay only when every endpoint in
                // both lists is offline; if some are online, the sync goes ahead with those alone.
                if (!addToEndpoints.Any() && !removeFromEndpoints.Any())
                {
                    Log.Information("All remote endpoints offline. Sync cancelled.");

                    await UpdateFailedTransferCounter(secureFile);
                    return true;
                }

                // Do the synchronisation using the in-flight records for secure file
                var isFullSynch = await RunSyncForSecureFile(secureFile, addToEndpoints, removeFromEndpoints, delayBetweenTransferSec);

                // A false result, from a missing payload or a failed push, marks the file not
                // fully synchronised without touching the failure counter, so it remains due on
                // the next pass.
                secureFile.IsFullySynchronised = isFullSynch;
                await _secureFileRepository.Update(secureFile);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the status updates above or from retrieving
                // the payload, counts as a failed attempt.
                Log.Error(ex, "Error processing file during sync");
                await UpdateFailedTransferCounter(secureFile);

                return false;
            }
        }

        private async Task UpdateLastSyncAttemptTime(SecureFile secureFile)
        {
            secureFile.LastSyncAttemptAt = DateTime.UtcNow;
            await _secureFileRepository.Update(secureFile);
        }

        /// <summary>
        /// Adds one failure and pushes the next attempt an hour from now. Once the count reaches
        /// MaxFailedSyncs the file is blocked from sync; for example, with a limit of 3 the third
        /// failure sets PreventFutureSyncAttempts, and with a limit of 0 the first does.
        /// </summary>
        private async Task UpdateFailedTransferCounter(SecureFile secureFile)
        {
            Log.Information("Updating failed transfer count for secure file with ID {0}", secureFile.Id);

            secureFile.FailedSyncAttempts++;

            // Next sync attempt in 1 hour
            secureFile.NextSyncAttemptAt = DateTime.UtcNow.AddHours(1);

            // Disable sync if max attempts reached
            var maxFailedSyncs = Convert.ToInt32(_settings.GetSetting("MaxFailedSyncs").Value);

            if (secureFile.FailedSyncAttempts >= maxFailedSyncs)
            {
                secureFile.PreventFutureSyncAttempts = true;
            }

            await _secureFileRepository.Update(secureFile);
        }

        /// <summary>
        /// Removes a file's payload from every endpoint holding it and returns how many location
        /// rows remain. From this method's view the cold storage call is all or nothing: on success
        /// every location row is deleted, otherwise none are. Only when none remain and this is not
        /// an update are the metadata and the file row deleted too.
        /// </summary>
        public async Task<int> RemoveFromColdStorage(string identifier, bool isUpdate = false)
        {
            // Unlike retrieval, this uses FirstOrDefault and makes no calling application check.
            var secureFile = _secureFileRepository.Read(s => s.FileIdentifier.Equals(identifier)).FirstOrDefault();

            if (secureFile == null)
            {
                throw new Exception("File not found");
            }

            var storedLocations = _secureFileLocations.Read(s => s.SecureFileId == secureFile.Id).ToList();
            var secureFileMetadata = _secureFileMetadataRepository.Read(s => s.SecureFileId == secureFile.Id).ToList();
            var originalLocationCount = storedLocations.Count();
            var remainingLocations = originalLocationCount;

            try
            {
                bool isSuccess = await _coldStorageService.RemoveFromSecureStorage(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, storedLocations.Select(s => s.Endpoint.ProfileIdentifier));

                if (isSuccess)
                {
                    foreach (var storedLocation in storedLocations)
                    {
                        await _secureFileLocations.Delete(storedLocation.Id);

                        remainingLocations--;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error has occured");
                throw;
            }
            finally
            {
                // Runs even when the cold storage call throws, so location rows deleted before an
                // exception still touch LastChangedAt.
                if (remainingLocations != originalLocationCount)
                {
                    secureFile.LastChangedAt = DateTime.UtcNow;

                    await _secureFileRepository.Update(secureFile);
                }
            }

            // For example, two stored locations that are all removed give 0 and, outside an
            // update, delete the file; a false result from cold storage returns 2 and leaves every
            // row in place.
            if(remainingLocations == 0 && !isUpdate)
            {
                foreach(var fileMetadata in secureFileMetadata)
                {
                    await _secureFileMetadataRepository.Delete(fileMetadata.Id);
                }

                await _secureFileRepository.Delete(secureFile.Id);
            }

            return remainingLocations;

        }

        /// <summary>
        /// Finds files whose DeleteAfter has passed and which still have at least one location, and
        /// removes each one through RemoveFromColdStorage. Expired files with no location rows are
        /// not selected. Failures are logged per file so the rest still run, and a file whose
        /// removal failed still matches and is tried again on the next call.
        /// </summary>
        public async Task RemoveExpired()
        {
            var filesToRemove = _secureFileRepository.Read(m => m.DeleteAfter != null && m.DeleteAfter < DateTime.UtcNow && m.SecureFileLocation.Any()).ToList();

            if (!filesToRemove.Any())
            {
                Log.Debug("Remove Expired Files - Nothing to do.");
                return;
            }

            foreach (var expiredSecureFile in filesToRemove)
            {
                try
                {
                    Log.Information("Removing expired file with ID {0}", expiredSecureFile.DeleteAfter.ToString());

                    await RemoveFromColdStorage(expiredSecureFile.FileIdentifier);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to remove expired secure file > {0} <", expiredSecureFile.Id);
                }
            }
        }

        /// <summary>
        /// True only when exactly one group has this exact name; no match or duplicate names give
        /// false.
        /// </summary>
        public async Task<bool> IsValidGroup(string groupName)
        {
            return await _groupsRepository.Count(m => m.Name.Equals(groupName)) == 1;
        }

        /// <summary>
        /// Builds a snapshot of process uptime, sync counters, entity totals, per-endpoint read and
        /// write figures, and per-group membership. Any exception is logged and turns the whole
        /// result into null.
        /// </summary>
        public async Task<SystemStatus> GetSystemStatus()
        {
            try
            {
                var systemStatus = new SystemStatus
                {
                    ProfileIdentifier = _settings.GetSetting("EndpointId").Value,
                    StartTime = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                    UptimeSeconds = (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalSeconds,
                    Groups = new List<GroupStatus>(),
                    Endpoints = new List<EndpointStatus>()
                };

                var syncStatus = new SyncStatus();

                // These counts overlap: one file can have failed attempts, be blocked and be out
                // of sync at once; only the in-sync and out-of-sync counts split the total between
                // them.
                syncStatus.FilesFailedSyncCount = await _secureFileRepository.Count(_ => _.FailedSyncAttempts > 0);
                syncStatus.FilesBlockedFromSyncCount = await _secureFileRepository.Count(_ => _.PreventFutureSyncAttempts);
                syncStatus.FilesInSyncCount = await _secureFileRepository.Count(_ => _.IsFullySynchronised);
                syncStatus.FilesOutOfSyncCount = await _secureFileRepository.Count(_ => !_.IsFullySynchronised);
                syncStatus.FilesWithoutLastSyncAttemptCount = await _secureFileRepository.Count(_ => _.LastSyncAttemptAt == null);

                systemStatus.SyncStatus = syncStatus;

                // Makes an HTTPS health check against this broker's own address, so the status
                // call waits on that round trip.
                systemStatus.IsOnline = await IsLocalEndpointOnline();

                systemStatus.TotalSecureFiles = await _secureFileRepository.Count();
                systemStatus.TotalEndpoints = await _endpointRepository.Count();
                systemStatus.TotalGroups = await _groupsRepository.Count();
                systemStatus.TotalSecureFileLocations = await _secureFileLocations.Count();
                systemStatus.TotalOfflineEndpoints = await _endpointRepository.Count(m => !m.IsOnline);
                systemStatus.TotalOnlineEndpoints = await _endpointRepository.Count(m => m.IsOnline);

                systemStatus.TotalTransfersInProgress = await _inflightFiles.Count();


                foreach (var endpoint in _endpointRepository.Read())
                {
                    systemStatus.Endpoints.Add(new EndpointStatus
                    {
                        ProfileIdentifier = endpoint.ProfileIdentifier,
                        IsOnline = endpoint.IsOnline,
                        ReadLatency = endpoint.ReadLatency,
                        WriteLatency = endpoint.WriteLatency,
                        LastRead = endpoint.LastRead,
                        LastWrite = endpoint.LastWrite,
                        LastReadUnixTime = endpoint.LastRead == null ? 0 : endpoint.LastRead.GetValueOrDefault().ToUnixTimestamp(),
                        LastWriteUnixTime = endpoint.LastWrite == null ? 0 : endpoint.LastWrite.GetValueOrDefault().ToUnixTimestamp()
                    });
                }

                foreach (var group in _groupsRepository.Read())
                {
                    var endpointGroups = _endpointGroupsRepository.Read(m => m.GroupId.Equals(group.Id));

                    var groupStatus = new GroupStatus
                    {
                        Name = group.Name,
                        TotalEndpoints = endpointGroups.Count(),
                        OnlineEndpoints = endpointGroups.Count(m => m.Endpoint.IsOnline),
                        OfflineEndpoints = endpointGroups.Count(m => !m.Endpoint.IsOnline),
                        Endpoints = new List<EndpointStatus>(),
                    };

                    foreach (var endpoint in endpointGroups)
                    {
                        // Each member entry is the same EndpointStatus object already in the
                        // endpoint list, found by profile identifier; SingleOrDefault throws if
                        // two endpoints share an identifier, and the catch then returns null for
                        // the whole status.
                        groupStatus.Endpoints.Add(systemStatus.Endpoints.SingleOrDefault(m => m.ProfileIdentifier.Equals(endpoint.Endpoint.ProfileIdentifier)));
                    }

                    systemStatus.Groups.Add(groupStatus);
                }

                return systemStatus;
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Unable to generate system status");
                return null;
            }
        }

        /// <summary>
        /// Applies the same enabled-setting and password checks as subscribing, without the Atlas
        /// profile lookup, then deletes the endpoint row and prunes groups. Membership rows are not
        /// deleted here first; RemoveOrphanedGroups counts whatever membership rows remain after
        /// the delete.
        /// </summary>
        public async Task UnsubscribeFromBroker(string profileIdentifier, string passwordHash)
        {
            Log.Debug("Checking subscribers are enabled");

            if (!Convert.ToBoolean(_settings.GetSetting("EnableSubscribers").Value))
            {
                throw new Exception("Not currently accepting unsubscribes");
            }

            Log.Debug("Validating password");

            // Password is just a simple check for now
            var subscriberPasswordHash = _settings.GetSetting("SubscriberPassword").Value.ComputeSha256Hash();

            if (!passwordHash.Equals(subscriberPasswordHash))
            {
                throw new Exception("Invalid password");
            }

            Log.Information("Removing subscribed endpoint & its groups > {0} <", profileIdentifier);

            var endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(profileIdentifier)).FirstOrDefault();
            if (endpoint == null)
            {
                throw new Exception("Unknown endpoint");
            }

            await _endpointRepository.Delete(endpoint.Id);

            await RemoveOrphanedGroups();
        }

        /// <summary>
        /// Deletes every group with no membership rows. The groups are materialised first so the
        /// deletes do not run while the group query is still being read.
        /// </summary>
        private async Task RemoveOrphanedGroups()
        {
            foreach (var group in _groupsRepository.Read().ToList())
            {
                if (await _endpointGroupsRepository.Count(m => m.GroupId.Equals(group.Id)) <= 0)
                {
                    Log.Information("Group > {0} < has no endpoints and will be removed", group.Name);

                    await _groupsRepository.Delete(group.Id);
                }
            }
        }

        /// <summary>
        /// Checks each endpoint in turn and removes offline ones from the list it was given,
        /// returning that same list; the loop runs over a copy so removals do not disturb it.
        /// </summary>
        private async Task<List<string>> GetOnlineEndpoints(List<string> endpoints)
        {
            foreach (var profileIdentifier in endpoints.ToList())
            {
                if (!await _coldStorageService.IsOnline(profileIdentifier))
                {
                    Log.Error("Remote endpoint {0} is not online and has been removed from the sync targets for this run", profileIdentifier);

                    endpoints.Remove(profileIdentifier);
                }
            }

            return endpoints;
        }

        /// <summary>
        /// Asks one endpoint to delete the payload and then deletes that file's location row for
        /// it, matching the profile ignoring case. Any exception is logged and swallowed, so
        /// removals never change RunSyncForSecureFile's result.
        /// </summary>
        private async Task RemovePayloadFromEndpoint(SecureFile secureFile, string profileIdentifier)
        {
            Log.Debug("Removing file {0} from {1}", secureFile.FileIdentifier, profileIdentifier);

            try
            {
                await _coldStorageService.RemoveFromSecureStorage(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, new List<string> { profileIdentifier });

                var storedLocation = _secureFileLocations.Read(m => m.SecureFileId.Equals(secureFile.Id) && m.Endpoint.ProfileIdentifier.Equals(profileIdentifier, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                await _secureFileLocations.Delete(storedLocation.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to remove file with hash {0} from endpoint {1}", secureFile.FileHash, profileIdentifier);
            }
        }

        /// <summary>
        /// Pushes the encrypted payload to a single endpoint under the file's existing backend
        /// identifier and records a location row once a receiver is returned. A null receiver or
        /// any other error is logged and rethrown, and RunSyncForSecureFile catches it to mark the
        /// sync incomplete.
        /// </summary>
        private async Task SyncPayloadToEndpoint(SecureFile secureFile, string profileIdentifier, string encrptedPayload)
        {
            Log.Debug("Synchronising file {0} to {1}", secureFile.FileIdentifier, profileIdentifier);

            try
            {
                var receiver = await _coldStorageService.AddToSingleSecureStorageEndpoint(encrptedPayload, secureFile.BackendIdentifier, _settings.GetSetting("EndpointId").Value, profileIdentifier);

                if (receiver == null)
                {
                    throw new Exception("Unable to transfer to remote endpoint");
                }

                var endpoint = await _endpointRepository.Single(m => m.ProfileIdentifier.Equals(profileIdentifier));

                var secureFileLocation = new SecureFileLocation
                {
                    SecureFileId = secureFile.Id,
                    EndpointId = endpoint.Id,
                    TransferedAt = DateTime.UtcNow
                };

                await _secureFileLocations.Create(secureFileLocation);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to store file with hash {0} on endpoint {1}", secureFile.FileHash, profileIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Fetches and decrypts the file through GetFromSecureStorage, re-encrypts it with the
        /// file's stored key and IV, then pushes it to each new endpoint and removes it from each
        /// surplus one. Returns false if the payload could not be fetched or any push failed;
        /// removals do not affect the result.
        /// </summary>
        private async Task<bool> RunSyncForSecureFile(SecureFile secureFile, List<string> addToEndpoints, List<string> removeFromEndpoints, int delayBetweenTransferSec = 0)
        {
            Log.Debug("Commencing sync between endpoints for > {0} <", secureFile.Id);

            bool isSyncSuccessful = true;

            // Passing the file's own calling application satisfies the caller check; metadata is
            // skipped and only the payload is requested. Retrieval exceptions, such as no
            // locations or an unavailable payload, propagate to SyncroniseSecureFile's catch.
            var recalledFile = await GetFromSecureStorage(secureFile.FileIdentifier, secureFile.CallingApplication, false, true);

            if (recalledFile == null || string.IsNullOrEmpty(recalledFile.Payload))
            {
                Log.Error("Unable to retrieve payload from cold storage");
                return false;
            }

            var encryptionKey = secureFile.EncryptionKey;
            // The stored key and IV are reused, so this copy is encrypted with the same parameters
            // the file record holds.
            var encryptedPayload = _encryptionService.Encrypt(recalledFile.Payload, new[] { encryptionKey }, secureFile.EncryptionIV);
            var encryptedFileHash = encryptedPayload.ComputeSha256Hash();

            foreach (var profileIdentifier in addToEndpoints)
            {
                var inflightFile = new InflightFile
                {
                    FileHash = encryptedFileHash,
                    ProfileId = profileIdentifier
                };

                // The in-flight row exists only for the duration of this transfer and is deleted
                // in finally whether or not the push succeeds; IsFileInFlight looks for it while
                // the transfer runs.
                await _inflightFiles.Create(inflightFile);

                try
                {
                    await SyncPayloadToEndpoint(secureFile, profileIdentifier, encryptedPayload);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Unable to sync file with ID > {0} < to > {1} <", secureFile.Id, profileIdentifier);

                    isSyncSuccessful = false;
                }
                finally
                {
                    await _inflightFiles.Delete(inflightFile.Id);
                }

                if (delayBetweenTransferSec > 0)
                {
                    // Thread.Sleep blocks the thread for the whole delay, unlike the Task.Delay
                    // used between files.
                    Thread.Sleep(TimeSpan.FromSeconds(delayBetweenTransferSec));
                }

            }

            // Removals run after all additions, so the file reaches its new endpoints before it
            // leaves the old ones.
            foreach (var profileIdentifier in removeFromEndpoints)
            {
                await RemovePayloadFromEndpoint(secureFile, profileIdentifier);
            }

            return isSyncSuccessful;
        }

        /// <summary>
        /// Replaces a file's content while keeping its public identifier and encryption key. The
        /// new payload is encrypted with a fresh IV under a new backend identifier and stored
        /// first, then the old copies are removed, and the file row, metadata and locations are
        /// rewritten. Returns false when the file is unknown, the caller does not match or no
        /// endpoint took the new content. Returns true only if every old copy was removed.
        /// </summary>
        public async Task<bool> UpdateSecurelyStoredFile(string id, string payload, Dictionary<string, string> metadata, string restrictToCallingApplication, DateTime? deleteAfter, string destinationGroup)
        {
            Log.Information("Updating file {0}", id);

            var secureFile = _secureFileRepository.Read(s => s.FileIdentifier.Equals(id)).SingleOrDefault();

            if (secureFile == null)
            {
                Log.Error("Unrecognised File {0}", id);
                return false;
            }

            // Here only a null CallingApplication lets any caller update; any other value,
            // including empty, must equal the given application exactly.
            if (secureFile.CallingApplication != null && !secureFile.CallingApplication.Equals(restrictToCallingApplication))
            {
                return false;
            }

            var backendIdentifier = GenerateBackendIdentifier();
            var payloadKey = secureFile.EncryptionKey;
            var encryptionIv = _encryptionService.GenerateEncodedRandomEntropy();
            var encryptedPayload = _encryptionService.Encrypt(payload, new string[] { payloadKey }, encryptionIv);

            var filehash = payload.ComputeSha256Hash();
            var encryptedFilehash = encryptedPayload.ComputeSha256Hash();

            var localEndpointId = _settings.GetSetting("EndpointId").Value;

            Log.Information("Storing new data in cold storage {0}", filehash);

            // The new copy is stored before anything is removed, so when no endpoint takes it the
            // old content and rows stay untouched.
            var receivingEndpoints = await _coldStorageService.AddToSecureStorage(encryptedPayload, backendIdentifier, localEndpointId, destinationGroup);

            if(receivingEndpoints.Count == 0)
            {
                return false;
            }


            Log.Information("Removing from cold storage {0}", secureFile.FileHash);

            // isUpdate keeps the file row and metadata even once every location is gone; the
            // returned count is how many old location rows are left.
            var removedFromEndpointsCount = await RemoveFromColdStorage(id, isUpdate: true);

            // Billed like a new upload: a fresh batch reference, the new plaintext length and the
            // number of new receivers.
            SendBillingData(Guid.NewGuid().ToString(), payload.Length, receivingEndpoints.Count());

            // Replace file hash with new hash
            secureFile.FileHash = filehash;
            secureFile.EncryptedFileHash = encryptedFilehash;
            secureFile.BackendIdentifier = backendIdentifier;

            //Rotate encryption IV
            secureFile.EncryptionIV = encryptionIv;

            // Touch the last changed date and time
            secureFile.LastChangedAt = DateTime.UtcNow;

            // Update database
            await _secureFileRepository.Update(secureFile);
            
            // A null or empty dictionary keeps the existing metadata; a non-empty one replaces all
            // of it.
            if(metadata != null && metadata.Count > 0)
            {
                // Remove and reinsert metadata
                Log.Information("Updating metadata for {0}", id);

                var storedSecureFileMetadata = _secureFileMetadataRepository.Read(s => s.SecureFileId == secureFile.Id);

                foreach (var fileMetadata in storedSecureFileMetadata)
                {
                    await _secureFileMetadataRepository.Delete(fileMetadata.Id);
                }

                foreach (var metadataItem in metadata)
                {
                    var secureFileMetadata = new SecureFileMetadata
                    {
                        SecureFileId = secureFile.Id,
                        Key = metadataItem.Key,
                        Value = metadataItem.Value
                    };

                    await _secureFileMetadataRepository.Create(secureFileMetadata);
                }
            }

            foreach (var receivingEndpoint in receivingEndpoints)
            {
                var endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(receivingEndpoint.ProfileIdentifier)).FirstOrDefault();

                // Receivers with no local Endpoint row get no location row, as when adding a file.
                if (endpoint == null)
                {
                    continue;
                }

                var secureFileLocation = new SecureFileLocation
                {
                    SecureFileId = secureFile.Id,
                    EndpointId = endpoint.Id,
                    TransferedAt = DateTime.UtcNow
                };

                await _secureFileLocations.Create(secureFileLocation);
            }

            Log.Information("Finished updating {0}", id);

            // For example, two new receivers and one old location that could not be removed
            // returns false, even though the new content is already stored and recorded.
            return receivingEndpoints.Count > 0 && removedFromEndpointsCount == 0;
        }

        public async Task<bool> IsSessionOpen()
        {
            // True while any session lacks a completion time, across all sessions whoever the
            // caller was.
            return await _sessionRepository.Count(m => m.CompletedAt == null) > 0;
        }

        /// <summary>
        /// Calls this broker's own Comms health check over HTTPS, with the host formed from the
        /// EndpointId setting as a subdomain of PrivateNetworkDomain. The service token client id
        /// and secret from settings are sent as access headers. A non-success status or any
        /// exception returns false.
        /// </summary>
        public async Task<bool> IsLocalEndpointOnline()
        {
            try
            {
                // Create a request to our own endpoints healthcheck endpoint
                var localEndpointId = _settings.GetSetting("EndpointId").Value;
                var privateDomain = _settings.GetSetting("PrivateNetworkDomain").Value;

                var baseUrl = $"https://{localEndpointId}.{privateDomain}/Comms/";

                var client = new RestClient(baseUrl);
                var request = new RestRequest("/HealthCheck/", Method.GET);

                request.AddHeaders(new Dictionary<string, string>
                {
                    { "CF-Access-Client-Id", _settings.GetSetting("ServiceTokenClientId").Value },
                    { "CF-Access-Client-Secret", _settings.GetSetting("ServiceTokenSecret").Value }
                });

                var response = await client.ExecuteAsync(request);
                Log.Verbose($"Receieved Response HTTP/{response.StatusCode}");
                // At verbose level the full response body is written to the log.
                Log.Verbose("Receieved Response Content/ " + response.Content);

                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unable to confirm local endpoint is online");
                return false;
            }
        }

        /// <summary>
        /// Accepts an incoming transfer only if an in-flight row has this exact file hash and names
        /// either the sender or the recipient. The total in-flight count is used only in the log
        /// messages. Errors from the lookup return false instead of throwing.
        /// </summary>
        public async Task<bool> IsFileInFlight(string fileHash, string recipientId, string senderId)
        {
            // Read outside the try, so an error while counting rows propagates to the caller.
            var countOfInflightFiles = await GetCountOfInflightTransfers();

            try
            {
                var isInFlight = await IsFileInFlightInDatabase(fileHash, senderId, recipientId);

                if (!isInFlight)
                {
                    Log.Warning("Third leg validation rejected, there are {0} expected transfers", countOfInflightFiles);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Third leg validation failed, there are {0} expected transfers", countOfInflightFiles);
                return false;
            }
        }

        private string GenerateBackendIdentifier()
        {
            // A new GUID without hyphens gives a lowercase 32-character hex name, followed by a
            // dot and the default extension.
            return Guid.NewGuid().ToString().ToLower().Replace("-","") + "." + Constants.DefaultFileExtension;
        }

        public async Task<int> GetCountOfInflightTransfers()
        {
            return await _inflightFiles.Count();
        }

        private async Task<bool> IsFileInFlightInDatabase(string fileHash, string senderId, string recipientId)
        {
            // The profile on a row is the endpoint being pushed to in RunSyncForSecureFile, so a
            // match on either the sender or the recipient is accepted.
            return await _inflightFiles.Any(m => m.FileHash.Equals(fileHash) && (m.ProfileId.Equals(senderId) || m.ProfileId.Equals(recipientId)));
        }

    }
}
