/*
 * Fetches a file's payload from the first secure storage endpoint that yields data, trying the
 * shared pool's endpoints in an order chosen by configuration. For each attempt an in-flight file
 * row is saved in the database and removed once the attempt ends. A successful read updates the
 * endpoint's last-read data in the pool, including a throughput-derived figure, and these values
 * drive later ordering. A failing endpoint is logged and taken offline, and the next one is tried.
 */
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.Domain.Entities;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.Common.Concrete
{
    public class NimbusFileRetriever : IFileRetriever
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IConfiguration _configuration;
        private readonly ISecureStorageEndpointPool _endpointPool;
        public NimbusFileRetriever(IApplicationDbContext dbContext, IConfiguration configuration, ISecureStorageEndpointPool endpointPool)
        {
            _dbContext = dbContext;
            _configuration = configuration;
            _endpointPool = endpointPool;
        }

        /// <summary>
        /// Find all the configured endpoints.
        /// Ensure we have > 0 endpoints, otherwise throw
        /// Ensure the targeted endpoint is configured, otherwise throw
        /// Determine if the file has been sent to the targeted endpoint, and is complete
        /// Retrieve the file from the targeted endpoint.
        /// </summary>
        public async Task<FilePayload> Retrieve(string fileName, string encryptedFileHash, CancellationToken cancellationToken, List<string> profileIdentifiers = null)
        {
            var endpoints = _endpointPool.GetEndpoints();
            if (!endpoints.Any())
            {
                throw new Exception("No valid cold storage endpoints configured");
            }
            // A null list makes every configured endpoint a candidate. A non-null list, even an
            // empty one, restricts candidates to case-insensitive matches.
            if (profileIdentifiers != null)
            {
                endpoints = endpoints.Where(m => profileIdentifiers.Contains(m.ProfileIdentifier, StringComparer.OrdinalIgnoreCase));
            }
            if (!endpoints.Any())
            {
                throw new Exception("No secure storage locations available for this file");
            }
            var sortedEndpoints = endpoints;
            // A missing setting counts as true. Round robin tries the endpoint with the smallest
            // LastRead first, so the one read longest ago goes first. Otherwise the smallest
            // stored ReadLatency value goes first.
            if (_configuration.GetValue("LoadBalancing:UseRoundRobinOnRetrieve", true))
            {
                sortedEndpoints = sortedEndpoints.OrderBy(m => m.LastRead);
            }
            else
            {
                sortedEndpoints = sortedEndpoints.OrderBy(m => m.ReadLatency);
            }

            foreach (var endpoint in sortedEndpoints)
            {
                var inflightFile = new InflightFile
                {
                    FileHash = encryptedFileHash,
                    ProfileId = endpoint.ProfileIdentifier
                };
                // The row is saved before the endpoint is queried. The finally block removes it
                // even when the payload is returned from inside the try.
                await _dbContext.InflightFiles.AddAsync(inflightFile, cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);
                try
                {
                    var fileDetails = await endpoint.IsFileAvailableForRecall(fileName);
                    // A null recall result, or a null payload below, falls through to the next
                    // endpoint without taking this one offline.
                    if (fileDetails != null)
                    {
                        // LastRead is updated before the read, so this update happens even if
                        // Receive then fails or returns null.
                        await _endpointPool.UpdateLastRead(endpoint.ProfileIdentifier);
                        var stopWatch = new Stopwatch();
                        stopWatch.Start();
                        var data = await endpoint.Receive(fileName, encryptedFileHash);
                        stopWatch.Stop();
                        if (data != null)
                        {
                            // This is bytes per millisecond of the UTF-8 payload. For example,
                            // 5000 bytes in 50 ms gives 100, stored as 10000. An elapsed time of 0
                            // ms counts as 1 ms.
                            var latency = Encoding.UTF8.GetBytes(data).Length / (decimal)Math.Max(1, stopWatch.ElapsedMilliseconds);
                            await _endpointPool.UpdateLastRead(endpoint.ProfileIdentifier, latency * 100);
                            stopWatch.Reset();
                            return new FilePayload
                            {
                                Data = data,
                                ProfileIdentifier = endpoint.ProfileIdentifier
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the recall check, the pool updates or Receive ends up
                    // here.
                    Log.Error(ex, "Unable to retrieve payload from > {0} <", endpoint);
                    await _endpointPool.TakeEndpointOffline(endpoint.ProfileIdentifier);
                }
                finally
                {
                    _dbContext.InflightFiles.Remove(inflightFile);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
            }
            // This is reached only when no candidate endpoint returned data.
            return null;
        }
    }
}
