/*
 * Describes system health as a tree: SystemStatus holds totals, uptime and start time, lists of
 * EndpointStatus and GroupStatus, and one SyncStatus, while each GroupStatus nests its own
 * EndpointStatus list. The totals are separate fields, so nothing here ties them to the list
 * lengths.
 */
using System;
using System.Collections.Generic;

namespace Broker.core.Models
{
    public class SystemStatus
    {
        public string ProfileIdentifier { get; set; }
        public bool IsOnline { get; set; }
        public int TotalGroups { get; set; }
        public int TotalSecureFiles { get; set; }
        public int TotalSecureFileLocations { get; set; }
        public int TotalEndpoints { get; set; }
        public int TotalOnlineEndpoints { get; set; }
        public int TotalOfflineEndpoints { get; set; }
        public double UptimeSeconds { get; set; }
        public DateTime StartTime { get; set; }
        public List<EndpointStatus> Endpoints { get; set; }
        public List<GroupStatus> Groups { get; set; }
        public SyncStatus SyncStatus { get; set; }
        public int TotalTransfersInProgress { get; set; }
    }

    public class EndpointStatus
    {
        public string ProfileIdentifier { get; set; }
        public bool IsOnline { get; set; }
        /// <summary>
        /// Nullable, so a missing reading can be left null rather than zero.
        /// </summary>
        public decimal? ReadLatency { get; set; }
        public decimal? WriteLatency { get; set; }
        public DateTime? LastWrite { get; set; }
        public DateTime? LastRead { get; set; }
        /// <summary>
        /// Unix times are ints defaulting to zero, so an unset time reads as zero, not null.
        /// </summary>
        public int LastWriteUnixTime { get; set; }
        public int LastReadUnixTime { get; set; }
    }

    public class GroupStatus
    {
        public string Name { get; set; }
        public int TotalEndpoints { get; set; }
        public int OnlineEndpoints { get; set; }
        public int OfflineEndpoints { get; set; }
        public List<EndpointStatus> Endpoints { get; set; }
    }

    /// <summary>
    /// Counts of files by sync state, each an int defaulting to zero.
    /// </summary>
    public class SyncStatus
    {
        public int FilesFailedSyncCount { get; set; }
        public int FilesBlockedFromSyncCount { get; set; }
        public int FilesOutOfSyncCount { get; set; }
        public int FilesInSyncCount { get; set; }
        public int FilesWithoutLastSyncAttemptCount { get; set; }
    }
}
