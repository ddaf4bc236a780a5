/*
 * Keeps an in-memory set of storage clients, one per stored endpoint row whose profile identifier
 * is a GUID, built once in the constructor and never rebuilt. GetEndpoints hands out all of them
 * or those in a named group. The other public methods find the endpoint row by profile identifier
 * and write online status, timestamps and latencies back to the database, changing only the rows
 * and not the client list. UpdateLastRead, UpdateLastWrite and TakeEndpointOffline log and swallow
 * every failure, and UpdateOnlineStatus records a probe that throws as offline.
 */
using Broker.core.Interfaces;
using Broker.core.Interfaces.Concrete;
using Broker.database.Entities;
using Broker.services;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Broker.core.Services.Concrete
{
    public class SecureStoragePool : ISecureStorageEndpointPool
    {
        private readonly IConfiguration _configuration;
        private readonly ICertificateGenerator _certificateGenerator;
        private readonly ISettingRepository _settings;
        private readonly IDatabaseRepository<Endpoint> _endpointRepository;

        /// <summary>
        /// Set only in the constructor, so endpoint rows added or removed later are not seen until
        /// a new pool is created.
        /// </summary>
        private readonly IEnumerable<INimbusClient> _nimbusClients;

        /// <summary>
        /// Two setting repositories are taken: settingRepository feeds the token, chunk and
        /// concurrency values read in CreateNimbusClients, while settings is stored, supplies the
        /// network domain and is handed to each client.
        /// </summary>
        public SecureStoragePool(IConfiguration configuration, ISettingRepository settingRepository, IEncryptionService encryptionService, ICertificateGenerator certificateGenerator, ISettingRepository settings, IDatabaseRepository<Endpoint> endpointRepository, bool excludeOfflineEndpoints = true)
        {
            _configuration = configuration;
            _certificateGenerator = certificateGenerator;
            _settings = settings;
            _endpointRepository = endpointRepository;
            _nimbusClients = CreateNimbusClients(configuration, settingRepository, encryptionService, endpointRepository);
        }

        /// <summary>
        /// Create an array of NimbusClients from the available Endpoints, does not check whether
        /// endpoint is online, since this is not necessary in constructor
        /// </summary>
        private IEnumerable<INimbusClient> CreateNimbusClients(IConfiguration configuration, ISettingRepository settingRepository, IEncryptionService encryptionService, IDatabaseRepository<Endpoint> endpointsRepository)
        {
            List<INimbusClient> nimbusClients = new List<INimbusClient>();

            IEnumerable<Endpoint> availableEndpoints = endpointsRepository.Read();

            string serviceTokenClientId = settingRepository.GetSetting("ServiceTokenClientId").Value;
            string serviceTokenSecret = settingRepository.GetSetting("ServiceTokenSecret").Value;
            // int.Parse throws FormatException on a non-numeric ChunkSize or
            // ConcurrentChunkTransferLimit, so building the whole pool fails rather than skipping
            // one client.
            int chunkSize = int.Parse(settingRepository.GetSetting("ChunkSize").Value);
            int concurrentChunkLimit = int.Parse(settingRepository.GetSetting("ConcurrentChunkTransferLimit").Value);

            foreach (Endpoint endpoint in availableEndpoints)
            {
                // Rows with a non-GUID identifier are logged and left out, so they never appear in
                // GetEndpoints and are never probed by UpdateOnlineStatus.
                if (!IsGuid(endpoint.ProfileIdentifier))
                {
                    Log.Error("Profile identifier in cold storage endpoints is not valid and has been ignored > {0} <", endpoint.ProfileIdentifier);
                    continue;
                }
                // When a row has no group collection, groups stays null and the client is returned
                // only by the unfiltered GetEndpoints call, never for a named group.
                List<string> groups = endpoint.EndpointGroup?.Select(m => m.Group.Name).ToList();
                var privateNetworkDomain = _settings.GetSetting("PrivateNetworkDomain").Value;
                // Each client starts from the row's stored online flag, latencies and last read
                // and write times; its timeout is Timeout:EndpointSecs from configuration, or 20
                // seconds when absent.
                NimbusClient nimbusClient = new NimbusClient(endpoint.ProfileIdentifier, groups, privateNetworkDomain, serviceTokenClientId, serviceTokenSecret, chunkSize, concurrentChunkLimit, encryptionService, _certificateGenerator, _settings,
                    endpoint.IsOnline, endpoint.ReadLatency, endpoint.WriteLatency, endpoint.LastRead, endpoint.LastWrite, configuration.GetValue<int>("Timeout:EndpointSecs", 20));
                nimbusClients.Add(nimbusClient);
            }

            return nimbusClients;
        }

        public IEnumerable<INimbusClient> GetEndpoints(string group)
        {
            // A null or empty group returns the whole set.
            if (string.IsNullOrEmpty(group))
                return _nimbusClients;

            // Group names match ignoring case, so "archive" selects a client in group "Archive";
            // the filter is lazy and runs again on each enumeration.
            return _nimbusClients.Where(m => m.Groups != null && m.Groups.Contains(group, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check whether string value is a guid
        /// </summary>
        /// <returns>			
        /// No exceptions are thrown; the method returns false if value is not valid.
        /// </returns>
        private bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }

        public async Task UpdateOnlineStatus()
        {
            IEnumerable<INimbusClient> endpoints = GetEndpoints(null);
            foreach (INimbusClient endpoint in endpoints)
            {
                // SingleOrDefault sits outside the try, so two rows with the same identifier throw
                // and stop the loop for every remaining endpoint.
                Endpoint endpointInDatabase = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(endpoint.ProfileIdentifier)).SingleOrDefault();
                if (endpointInDatabase != null)
                {
                    try
                    {
                        endpointInDatabase.IsOnline = await endpoint.IsEndpointOnline(false);
                        await _endpointRepository.Update(endpointInDatabase);
                    }
                    catch (Exception ex)
                    {
                        // A probe that throws is stored as offline instead of keeping the previous
                        // value; if this update throws as well, the exception leaves the method.
                        endpointInDatabase.IsOnline = false;
                        await _endpointRepository.Update(endpointInDatabase);
                        Log.Error(ex, "Unable to check online status of > {0} < assuming offline", endpoint.ProfileIdentifier);
                    }
                    
                }
            }
        }

        public async Task UpdateLastRead(string profileIdentifier, decimal? latency = null)
        {
            try
            {
                // A missing row is ignored, and any exception is logged as a warning, so callers
                // never see a failure from this bookkeeping.
                Endpoint endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(profileIdentifier)).SingleOrDefault();
                if (endpoint == null)
                    return;
                endpoint.LastRead = DateTime.UtcNow;
                // A null latency updates only the timestamp; a value is cast to long, dropping the
                // fraction toward zero, so 12.9 is stored as 12, and a value beyond the long range
                // throws OverflowException, caught and logged below.
                if (latency != null)
                    endpoint.ReadLatency = (long)latency.Value;
                await _endpointRepository.Update(endpoint);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to update last read timestamp on endpoint");
            }
        }

        /// <summary>
        /// Mirrors UpdateLastRead for the write timestamp and write latency, with the same lookup,
        /// truncation and error handling.
        /// </summary>
        public async Task UpdateLastWrite(string profileIdentifier, decimal? latency = null)
        {
            try
            {
                Endpoint endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(profileIdentifier)).SingleOrDefault();
                if (endpoint == null)
                    return;
                endpoint.LastWrite = DateTime.UtcNow;
                if (latency != null)
                    endpoint.WriteLatency = (long)latency.Value;
                await _endpointRepository.Update(endpoint);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to update last write timestamp on endpoint");
            }
        }

        /// <summary>
        /// Marks only the database row; the pool's client list is unchanged, so the endpoint still
        /// appears in GetEndpoints.
        /// </summary>
        public async Task TakeEndpointOffline(string profileIdentifier)
        {
            try
            {
                Endpoint endpoint = _endpointRepository.Read(m => m.ProfileIdentifier.Equals(profileIdentifier)).SingleOrDefault();
                if (endpoint == null)
                    return;
                endpoint.IsOnline = false;
                await _endpointRepository.Update(endpoint);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to take endpoint offline");
            }
        }
    }
}
