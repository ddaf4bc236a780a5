/*
 * Holds the cold storage endpoint clients and saves their status to the database. The constructor
 * reads every endpoint row once and builds a client for each row whose profile identifier is a
 * GUID. Each client carries the row's latencies, timestamps, groups and online flag, plus the
 * configured timeout. Later lookups use this in-memory list, filtered by group, while the update
 * methods change database rows: they find the row by profile identifier, set online status, last
 * read or last write, and save, logging failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Broker.Application.Common.Builders;
using Broker.Application.Common.Factories;
using Broker.Application.Common.Factories.Params;
using Broker.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Broker.Application.Common.Concrete
{
    public class SecureStoragePool : ISecureStorageEndpointPool
    {
        private readonly IConfiguration _configuration;
        private readonly ICertificateGenerator _certificateGenerator;
        private readonly ISettingRepository _settings;
        private readonly IApplicationDbContext _dbContext;
        /// <summary>
        /// Built once per pool instance; rows added to the database afterwards are not seen by this
        /// instance.
        /// </summary>
        private readonly IEnumerable<INimbusClient> _nimbusClients;

        public SecureStoragePool(
            IConfiguration configuration,
            ISettingRepository settingRepository,
            IEncryptionService encryptionService,
            ICertificateGenerator certificateGenerator,
            ISettingRepository settings,
            IApplicationDbContext dbContext,
            bool excludeOfflineEndpoints = true)
        {
            _configuration = configuration;
            _certificateGenerator = certificateGenerator;
            _settings = settings;
            _dbContext = dbContext;

            // Must run after _dbContext and _certificateGenerator are assigned, because
            // CreateNimbusClients reads both.
            _nimbusClients = CreateNimbusClients(settingRepository, encryptionService);
        }

        private IEnumerable<INimbusClient> CreateNimbusClients(ISettingRepository settingRepository, IEncryptionService encryptionService)
        {
            var nimbusClients = new List<INimbusClient>();

            foreach (var endpoint in _dbContext.Endpoints)
            {
                // A row whose identifier does not parse as a GUID is logged and left out of the
                // pool entirely.
                if (!IsGuid(endpoint.ProfileIdentifier))
                {
                    Log.Error("Profile identifier in cold storage endpoints is not valid and has been ignored > {0} <", endpoint.ProfileIdentifier);
                    continue;
                }

                // Null when EndpointGroup is null; such a client matches no group in GetEndpoints.
                var groups = endpoint.EndpointGroup?.Select(m => m.Group.Name).ToList();

                var parameters = NimbusClientParamsBuilder.Create(settingRepository, encryptionService, _certificateGenerator)
                    .WithProfileIdentifier(endpoint.ProfileIdentifier)
                    .WithReadWriteLatency(endpoint.ReadLatency, endpoint.WriteLatency)
                    .WithLastReadWrite(endpoint.LastRead, endpoint.LastWrite)
                    .WithTimeout(_configuration.GetValue<int>("Timeout:EndpointSecs", 20))
                    .WithGroup(groups)
                    .WithIsOnline(endpoint.IsOnline)
                    .Build();

                nimbusClients.Add(NimbusClientFactory.Create(parameters));
            }

            return nimbusClients;
        }

        public IEnumerable<INimbusClient> GetEndpoints(string group)
        {
            if (string.IsNullOrEmpty(group))
            {
                return _nimbusClients;
            }

            // Clients with no groups never match a named group.
            return _nimbusClients.Where(m =>m.Groups != null && m.Groups.Contains(group, StringComparer.OrdinalIgnoreCase));
        }

        private bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }

        /// <summary>
        /// Checks each pooled client again and writes the result to its row; a check that throws
        /// counts as offline. Clients with no matching row are skipped.
        /// </summary>
        public async Task UpdateOnlineStatus()
        {
            foreach (var endpoint in GetEndpoints(null))
            {
                var dbEndpoint = _dbContext.Endpoints.FirstOrDefault(_ => _.ProfileIdentifier.Equals(endpoint.ProfileIdentifier));

                if (dbEndpoint == null)
                {
                    continue;
                }

                try
                {
                    dbEndpoint.IsOnline = await endpoint.IsEndpointOnline(false);
                }
                catch (Exception e)
                {
                    dbEndpoint.IsOnline = false;
                    Log.Error(e, "Unable to check online status of > {0} < assuming offline", endpoint.ProfileIdentifier);
                }
                finally
                {
                    // Saves after each endpoint, so earlier results stay saved even if a later
                    // save throws.
                    await _dbContext.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Sets the row's LastRead to the current UTC time and, when a latency is given, stores it
        /// truncated to a whole number. An unknown identifier does nothing, and any error,
        /// including a latency too large for a long, is only logged.
        /// </summary>
        public async Task UpdateLastRead(string profileIdentifier, decimal? latency = null)
        {
            try
            {
                var dbEndpoint = _dbContext.Endpoints.FirstOrDefault(_ => _.ProfileIdentifier.Equals(profileIdentifier));

                if (dbEndpoint == null)
                {
                    return;
                }

                dbEndpoint.LastRead = DateTime.UtcNow;

                if (latency != null)
                {
                    dbEndpoint.ReadLatency = (long)latency.Value;
                }

                await _dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Unable to update last read timestamp on endpoint");
            }
        }

        /// <summary>
        /// Works like UpdateLastRead, but for LastWrite and WriteLatency; NimbusFileSender calls it
        /// after each successful send with its throughput figure.
        /// </summary>
        public async Task UpdateLastWrite(string profileIdentifier, decimal? latency = null)
        {
            try
            {
                var dbEndpoint = _dbContext.Endpoints.FirstOrDefault(_ => _.ProfileIdentifier.Equals(profileIdentifier));

                if (dbEndpoint == null)
                {
                    return;
                }

                dbEndpoint.LastWrite = DateTime.UtcNow;

                if (latency != null)
                {
                    dbEndpoint.WriteLatency = (long)latency.Value;
                }

                await _dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Unable to update last write timestamp on endpoint");
            }
        }

        /// <summary>
        /// Sets only the database flag and does not touch the pooled client objects; an unknown
        /// identifier does nothing, and errors are only logged.
        /// </summary>
        public async Task TakeEndpointOffline(string profileIdentifier)
        {
            try
            {
                var dbEndpoint = _dbContext.Endpoints.FirstOrDefault(_ => _.ProfileIdentifier.Equals(profileIdentifier));

                if (dbEndpoint == null)
                {
                    return;
                }
                
                dbEndpoint.IsOnline = false;
                
                await _dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Unable to take endpoint offline");
            }
        }
    }
}
