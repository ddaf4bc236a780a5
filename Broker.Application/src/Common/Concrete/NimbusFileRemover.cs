/*
 * Removes a file from each online secure storage endpoint whose profile identifier is in the
 * caller's list, and returns the identifiers of the endpoints that confirmed removal. Endpoints
 * come from the shared endpoint pool. The database context holds an in-flight file row for each
 * endpoint only while that endpoint is being worked on. A failing endpoint is logged and taken
 * offline in the pool, and the loop goes on to the next one.
 */
using Broker.Application.Common.Interfaces;
using Broker.Domain.Entities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.Common.Concrete
{
    public class NimbusFileRemover : IFileRemover
    {
        private readonly ISecureStorageEndpointPool _endpointPool;
        private readonly IApplicationDbContext _dbContext;
        public NimbusFileRemover(ISecureStorageEndpointPool endpointPool, IApplicationDbContext dbContext)
        {
            _endpointPool = endpointPool;
            _dbContext = dbContext;
        }

        /// <summary>
        /// Find all the configured endpoints.
        /// Ensure we have > 0 endpoints, otherwise throw
        /// Ensure the targeted endpoint is configured, otherwise throw
        /// Determine if the file has been sent to the targeted endpoint, and is complete
        /// Remove the file from the targeted endpoint.
        /// </summary>
        public async Task<List<string>> Remove(string fileName, string filehash, IEnumerable<string> profileIdentifiers, CancellationToken cancellationToken)
        {
            var endpoints = _endpointPool.GetEndpoints();
            var removedFromEndpoints = new List<string>();
            if (!endpoints.Any())
            {
                throw new Exception("No valid cold storage endpoints configured");
            }
            // Profile identifiers match case-insensitively. An empty or non-matching list leaves
            // no endpoints, so the check below throws.
            endpoints = endpoints.Where(m => profileIdentifiers.Contains(m.ProfileIdentifier, StringComparer.OrdinalIgnoreCase));
            if (!endpoints.Any())
            {
                throw new Exception("No secure storage locations available for this file");
            }

            // Endpoints that are not reported online are skipped and never appear in the returned
            // list.
            foreach (var endpoint in endpoints.Where(m => m.IsEndpointOnline(true).Result))
            {
                var inflightFile = new InflightFile
                {
                    FileHash = filehash,
                    ProfileId = endpoint.ProfileIdentifier
                };
                // The in-flight row is saved before the endpoint is touched and is removed in the
                // finally block, so it exists only while this endpoint is processed.
                _dbContext.InflightFiles.Add(inflightFile);
                await _dbContext.SaveChangesAsync(cancellationToken);
                try
                {
                    // Removal is attempted only when the recall check returns a non-empty file
                    // name. The identifier is recorded only if Remove returns true, so a false
                    // result leaves it out without taking the endpoint offline.
                    if (!string.IsNullOrEmpty((await endpoint.IsFileAvailableForRecall(fileName)).FileName) && await endpoint.Remove(fileName))
                    {
                        removedFromEndpoints.Add(endpoint.ProfileIdentifier);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to remove payload from > {0} <", endpoint);
                    await _endpointPool.TakeEndpointOffline(endpoint.ProfileIdentifier);
                }
                finally
                {
                    _dbContext.InflightFiles.Remove(inflightFile);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
            }
            return removedFromEndpoints;
        }
    }
}
