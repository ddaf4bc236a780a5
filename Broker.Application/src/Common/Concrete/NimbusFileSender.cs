/*
 * Writes an encrypted payload to cold storage endpoints and reports which endpoints accepted it.
 * Store gets the endpoints of a group from the pool and keeps the ones that are online. It orders
 * them by last write or by write latency, as configured, and sends to each in turn: either to all
 * of them, or until a set number of sends have succeeded. Each send goes through
 * SendFileToEndpoint, which brackets the attempt with an InflightFile row, and then
 * AddToSingleSecureStorageEndpoint, which does the transfer and records a throughput figure back
 * into the pool. A failed send marks that endpoint offline and is skipped, so the returned list
 * may be shorter than the endpoint list, or empty.
 */
using System;
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Collections.Generic;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.Domain.Entities;
using System.Linq;
using System.Text;
using Broker.Application.Common.Factories;
using Broker.Application.Common.Factories.Params;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.Common.Concrete
{
    public class NimbusFileSender : IFileSender
    {
        private readonly IConfiguration _configuration;
        private readonly ISecureStorageEndpointPool _endpointPool;
        private readonly IApplicationDbContext _dbContext;

        public NimbusFileSender(
            IConfiguration configuration,
            ISecureStorageEndpointPool endpointPool,
            IApplicationDbContext dbContext)
        {
            _configuration = configuration;
            _endpointPool = endpointPool;
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns one ReceivingEndpoint per endpoint that accepted the payload; backendIdentifier
        /// is passed on as the remote file name and endpointId as the sender identifier. Only an
        /// empty group throws; a failure at one endpoint does not.
        /// </summary>
        public async Task<List<ReceivingEndpoint>> Store(string encryptedPayload, string backendIdentifier, string endpointId, string group, CancellationToken cancellationToken)
        {
            // A null or empty group returns every endpoint in the pool; otherwise only those whose
            // groups contain it, ignoring case.
            var endpoints = _endpointPool.GetEndpoints(group);

            if (endpoints == null || !endpoints.Any())
            {
                throw new Exception("No valid cold storage endpoints configured");
            }

            // The hash identifies the payload in the logs, in the InflightFile row and in the call
            // to the endpoint.
            var filehash = encryptedPayload.ComputeSha256Hash();

            var receivingEndpoints = new List<ReceivingEndpoint>();

            // This query is deferred: the online check runs each time the sequence is enumerated,
            // not once here.
            var orderedEndpoints = endpoints.Where(m => m.IsEndpointOnline(true).Result);

            // Round robin is the default: ascending LastWrite puts the endpoint written longest
            // ago first. Otherwise endpoints are taken in ascending WriteLatency.
            if (_configuration.GetValue("LoadBalancing:UseRoundRobinOnStore", true))
            {
                orderedEndpoints = orderedEndpoints.OrderBy(m => m.LastWrite);
            }
            else
            {
                orderedEndpoints = orderedEndpoints.OrderBy(m => m.WriteLatency);
            }

            // The default, -1, means no limit; any other value goes to the capped loop, where 0 is
            // treated as 1.
            var maxWriteToEndpoints = _configuration.GetValue<int>("LoadBalancing:MaxWriteToEndpoints", -1);

            // Uncapped path: every online endpoint is tried once and failures are skipped.
            if (maxWriteToEndpoints == -1)
            {
                foreach (var nimbusClient in orderedEndpoints)
                {
                    var receivingEndpoint = await SendFileToEndpoint(filehash, nimbusClient.ProfileIdentifier, encryptedPayload, backendIdentifier, endpointId, cancellationToken);

                    if (receivingEndpoint != null)
                    {
                        receivingEndpoints.Add(receivingEndpoint);
                    }
                }

                return receivingEndpoints;
            }

            var results = await SendToAllEndpointsUntilReachMaxWriteToNumber(filehash, encryptedPayload, backendIdentifier, endpointId, maxWriteToEndpoints, orderedEndpoints, cancellationToken);

            if (results != null)
            {
                receivingEndpoints.AddRange(results);
            }

            return receivingEndpoints;
        }

        /// <summary>
        /// Sends in the given order and stops once maxWriteToEndpoints sends have succeeded or
        /// every endpoint has been tried. Example: with a cap of 2 and endpoints A, B, C where A
        /// fails, A fails, B succeeds, C succeeds, and the loop ends with two results. A negative
        /// cap other than -1 stops after the first attempt, successful or not.
        /// </summary>
        private async Task<List<ReceivingEndpoint>> SendToAllEndpointsUntilReachMaxWriteToNumber(
            string filehash,
            string payload,
            string fileName,
            string senderIdentifier,
            int maxWriteToEndpoints,
            IEnumerable<INimbusClient> orderedEndpoints,
            CancellationToken cancellationToken)
        {
            var sentToEndpointCount = 0;
            var attemptedCounter = 0;

            var receivingEndpoints = new List<ReceivingEndpoint>();

            // Left at 0, the loop would stop after the first attempt even if it failed; as 1, it
            // keeps trying until one send succeeds.
            if (maxWriteToEndpoints == 0)
            {
                maxWriteToEndpoints = 1;
            }

            foreach (var nimbusClient in orderedEndpoints)
            {
                var receivingEndpoint = await SendFileToEndpoint(filehash, nimbusClient.ProfileIdentifier, payload, fileName, senderIdentifier, cancellationToken);

                if (receivingEndpoint != null)
                {
                    receivingEndpoints.Add(receivingEndpoint);
                    sentToEndpointCount++;
                }

                attemptedCounter++;

                // Both counters are checked after every attempt, so a failed send still counts
                // toward trying every endpoint.
                if (sentToEndpointCount >= maxWriteToEndpoints || attemptedCounter >= orderedEndpoints.Count())
                {
                    break;
                }
            }

            return receivingEndpoints;
        }

        /// <summary>
        /// Wraps one send: it records the payload as in flight, makes the attempt, and on failure
        /// marks that endpoint offline and returns null instead of throwing.
        /// </summary>
        private async Task<ReceivingEndpoint> SendFileToEndpoint(string fileHash, string profileIdentifier, string payload, string fileName, string senderIdentifier, CancellationToken cancellationToken)
        {
            Log.Debug("Preparing to send > {0} < to endpoint > {1} <", fileHash, profileIdentifier);

            var inflight = new InflightFile
            {
                FileHash = fileHash,
                ProfileId = senderIdentifier
            };

            // Saved before the send so the row exists for the whole attempt; an error while saving
            // it propagates, because it happens outside the try.
            _dbContext.InflightFiles.Add(inflight);

            await _dbContext.SaveChangesAsync(cancellationToken);

            try
            {
                return await AddToSingleSecureStorageEndpoint(payload, fileName, fileHash, senderIdentifier, profileIdentifier);
            }
            catch (Exception e)
            {
                // AddToSingleSecureStorageEndpoint has already logged and rethrown. Taking the
                // endpoint offline updates its database row, and the caller moves on to the next
                // endpoint.
                Log.Error(e, "Unable to send payload to > {0} <", profileIdentifier);
                await _endpointPool.TakeEndpointOffline(profileIdentifier);
                return null;
            }
            finally
            {
                // Runs on success and on failure, so the InflightFile row is removed after every
                // attempt unless this second save fails.
                _dbContext.InflightFiles.Remove(inflight);
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Sends to exactly one endpoint, chosen by profile identifier from the whole pool
        /// regardless of group. Throws when the pool is empty, the identifier is unknown or the
        /// endpoint reports failure. On success it records the write time and a throughput figure
        /// through the pool.
        /// </summary>
        public async Task<ReceivingEndpoint> AddToSingleSecureStorageEndpoint(string payload, string fileName, string fileHash, string senderIdentifier, string recieverIdentifier)
        {
            if (!_endpointPool.GetEndpoints(null).Any())
            {
                throw new Exception("No valid cold storage endpoints configured");
            }

            var receivingEndpoint = new ReceivingEndpoint();

            try
            {
                // SingleOrDefault also throws if two endpoints share the identifier.
                var endpoint = _endpointPool.GetEndpoints(null).SingleOrDefault(m => m.ProfileIdentifier.Equals(recieverIdentifier));

                if (endpoint == null)
                {
                    throw new Exception("Invalid endpoint");
                }

                var timer = new System.Diagnostics.Stopwatch();

                timer.Start();

                var sendResult = await endpoint.Send(payload, fileName, fileHash, senderIdentifier);

                timer.Stop();

                if (!sendResult)
                {
                    throw new Exception("Temporary error when trying to send payload for cold storage");
                }

                // Gives bytes per elapsed millisecond, with elapsed time floored at 1 so it never
                // divides by zero. Example: a 2000-byte payload taking 40 ms gives 50, stored as
                // 5000 after multiplying by 100; a send that finishes in 0 ms gives 200000.
                var latency = (Encoding.UTF8.GetBytes(payload).Length/(decimal)Math.Max(1, timer.ElapsedMilliseconds));

                // UpdateLastWrite truncates the value to a whole number and catches its own
                // errors, so this bookkeeping cannot fail a send that succeeded.
                await _endpointPool.UpdateLastWrite(endpoint.ProfileIdentifier, latency*100);

                timer.Reset();

                receivingEndpoint.ProfileIdentifier = endpoint.ProfileIdentifier;
                receivingEndpoint.RemoteFileName = fileName;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Unable to send payload to > {0} <", recieverIdentifier);
                // Rethrown so that SendFileToEndpoint can take the endpoint offline.
                throw;
            }

            return receivingEndpoint;
        }

        public string GenerateBackendIdentifier()
        {
            // 32 lowercase hex characters from a new GUID with its hyphens removed, then a dot and
            // the default extension.
            return $"{Guid.NewGuid().ToString().ToLower().Replace("-", "")}.{Constants.DefaultFileExtension}";
        }
    }
}
