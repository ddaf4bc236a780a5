/*
 * Builds a status snapshot of this node: process start and uptime, a live self-check, row counts
 * over the main tables, sync health counts, Hangfire job statistics, per-endpoint details and a
 * per-group breakdown. Each count is its own database query, so the totals do not come from one
 * moment and need not add up if rows change during the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Base;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Status.Queries;
using Broker.core.Interfaces;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.SecureStorage.Queries
{
    /// <summary>
    /// The base class gets the same client, settings and context; IsLocalEndpointOnline comes from
    /// it.
    /// </summary>
    public class GetStatusQueryHandler : GlobalBase, IRequestHandler<GetStatusQuery, StatusDto>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly ISettingRepository _settings;

        public GetStatusQueryHandler(IAtlasClient atlasClient, ISettingRepository settings, IApplicationDbContext dbContext)
            : base(atlasClient, settings, dbContext)
        {
            _dbContext = dbContext;
            _settings = settings;
        }

        public async Task<StatusDto> Handle(GetStatusQuery request, CancellationToken cancellationToken)
        {
            // Process start is local time, converted to UTC so the uptime subtraction against
            // UtcNow is correct.
            var startTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            // JobStorage.Current is Hangfire's global storage, so Hangfire must be set up before
            // this query runs.
            var statistics = JobStorage.Current.GetMonitoringApi().GetStatistics();

            // Uptime example: start 10:00:00 UTC and now 10:05:30 give 330 seconds. Endpoint
            // IsOnline values are stored flags, not live checks. Because the sync handler only
            // ever increments FailedSyncAttempts, a file counts as failed even after a later
            // successful sync. PendingJobs sums enqueued and scheduled jobs, and a null LastRead
            // or LastWrite becomes 0 in the Unix fields.
            var status = new StatusDto
            {
                ProfileIdentifier = _settings.GetSetting("EndpointId").Value,
                StartTime = startTime,
                UptimeSeconds = (DateTime.UtcNow - startTime).TotalSeconds,
                // This makes a live call to this node's own health check.
                IsOnline = await IsLocalEndpointOnline(),
                TotalSecureFiles = await _dbContext.SecureFiles.CountAsync(cancellationToken),
                TotalEndpoints = await _dbContext.Endpoints.CountAsync(cancellationToken),
                TotalGroups = await _dbContext.Groups.CountAsync(cancellationToken),
                TotalSecureFileLocations = await _dbContext.SecureFileLocations.CountAsync(cancellationToken),
                TotalOfflineEndpoints = await _dbContext.Endpoints.CountAsync(m => !m.IsOnline, cancellationToken),
                TotalOnlineEndpoints = await _dbContext.Endpoints.CountAsync(m => m.IsOnline, cancellationToken),
                TotalTransfersInProgress = await _dbContext.InflightFiles.CountAsync(cancellationToken),
                SyncStatus = new SyncStatus
                {
                    FilesFailedSyncCount = await _dbContext.SecureFiles.CountAsync(m => m.FailedSyncAttempts > 0, cancellationToken),
                    FilesBlockedFromSyncCount = await _dbContext.SecureFiles.CountAsync(m => m.PreventFutureSyncAttempts, cancellationToken),
                    FilesInSyncCount = await _dbContext.SecureFiles.CountAsync(m => m.IsFullySynchronised, cancellationToken),
                    FilesOutOfSyncCount = await _dbContext.SecureFiles.CountAsync(m => !m.IsFullySynchronised, cancellationToken),
                    FilesWithoutLastSyncAttemptCount = await _dbContext.SecureFiles.CountAsync(m => m.LastSyncAttemptAt == null, cancellationToken)
                },
                BackgroundQueueStatus = new BackgroundQueueStatus
                {
                    FailedJobs = statistics.Failed,
                    PendingJobs = statistics.Enqueued + statistics.Scheduled,
                    SuccessfulJobs = statistics.Succeeded
                },
                Endpoints = _dbContext.Endpoints.ToList().Select(endpoint => new EndpointStatus
                {
                    ProfileIdentifier = endpoint.ProfileIdentifier,
                    IsOnline = endpoint.IsOnline,
                    ReadLatency = endpoint.ReadLatency,
                    WriteLatency = endpoint.WriteLatency,
                    LastRead = endpoint.LastRead,
                    LastWrite = endpoint.LastWrite,
                    LastReadUnixTime = endpoint.LastRead == null ? 0 : endpoint.LastRead.GetValueOrDefault().ToUnixTimestamp(),
                    LastWriteUnixTime = endpoint.LastWrite == null ? 0 : endpoint.LastWrite.GetValueOrDefault().ToUnixTimestamp()
                }).ToList(),
                Groups = new List<GroupStatus>()
            };

            // status.Endpoints is built before this loop, so group entries reuse the same
            // EndpointStatus objects instead of copies; each group costs one EndpointGroups query.
            foreach (var group in _dbContext.Groups.ToList())
            {
                var endpointGroups = _dbContext.EndpointGroups.Where(m => m.GroupId == group.Id).ToList();

                // Online and offline counts use each endpoint's stored flag, so together they
                // always equal TotalEndpoints.
                status.Groups.Add(new GroupStatus
                {
                    Name = group.Name,
                    TotalEndpoints = endpointGroups.Count,
                    OnlineEndpoints = endpointGroups.Count(m => m.Endpoint.IsOnline),
                    OfflineEndpoints = endpointGroups.Count(m => !m.Endpoint.IsOnline),
                    Endpoints = endpointGroups.Select(m => status.Endpoints.SingleOrDefault(e => e.ProfileIdentifier.Equals(m.Endpoint.ProfileIdentifier))).ToList()
                });
            }

            return status;
        }
    }
}
