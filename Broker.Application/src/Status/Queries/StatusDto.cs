/*
 * Plain data classes that describe broker health. StatusDto is the top-level report returned for
 * GetStatusQuery: it holds totals, optional lists of EndpointStatus and GroupStatus, a SyncStatus
 * breakdown and BackgroundQueueStatus job counts. None of them hold logic, so every count and flag
 * is whatever the producing code sets.
 */
using System;
using System.Collections.Generic;

namespace Broker.Application.Status.Queries;

public class StatusDto
{
    public string?                ProfileIdentifier            { get; set; }
    public bool                   IsOnline                     { get; set; }
    public int                    TotalGroups                  { get; set; }
    public int                    TotalSecureFiles             { get; set; }
    public int                    TotalSecureFileLocations     { get; set; }
    public int                    TotalEndpoints               { get; set; }
    public int                    TotalOnlineEndpoints         { get; set; }
    public int                    TotalOfflineEndpoints        { get; set; }
    public double                 UptimeSeconds                { get; set; }
    public DateTime               StartTime                    { get; set; }
    /// <summary>
    /// These lists are nullable, so a report can leave out per-endpoint or per-group detail and
    /// still fill in the totals.
    /// </summary>
    public List<EndpointStatus>?  Endpoints                    { get; set; }
    public List<GroupStatus>?     Groups                       { get; set; }
    public SyncStatus?            SyncStatus                   { get; set; }
    public int                    TotalTransfersInProgress     { get; set; }
    public BackgroundQueueStatus? BackgroundQueueStatus        { get; set; }
}

public class EndpointStatus
{
    public string?                     ProfileIdentifier   { get; set; }
    public bool                        IsOnline            { get; set; }
    /// <summary>
    /// Latencies are nullable decimals, so an endpoint that was never measured can report null
    /// rather than zero.
    /// </summary>
    public decimal? ReadLatency{ get; set; }
    public decimal? WriteLatency{ get; set; }
    public DateTime?                   LastWrite          { get; set; }
    public DateTime?                   LastRead           { get; set; }
    /// <summary>
    /// The Unix-time fields are plain ints and read 0 when unset, while LastWrite and LastRead read
    /// null.
    /// </summary>
    public int LastWriteUnixTime { get; set; }
    public int LastReadUnixTime  { get; set; }
}

public class GroupStatus
{
    public string?               Name            { get; set; }
    public int                   TotalEndpoints  { get; set; }
    public int                   OnlineEndpoints { get; set; }
    public int                   OfflineEndpoints { get; set; }
    /// <summary>
    /// A group's endpoints reuse EndpointStatus, so one endpoint can appear both here and in
    /// StatusDto.Endpoints.
    /// </summary>
    public List<EndpointStatus>? Endpoints       { get; set; }
}

public class SyncStatus
{
    public int FilesFailedSyncCount         { get; set; }
    public int FilesBlockedFromSyncCount    { get; set; }
    public int FilesOutOfSyncCount          { get; set; }
    public int FilesInSyncCount             { get; set; }
    public int FilesWithoutLastSyncAttemptCount { get; set; }
}

public class BackgroundQueueStatus
{
    /// <summary>
    /// Job counts are long, unlike the int counts in the other classes.
    /// </summary>
    public long FailedJobs     { get; set; }
    public long PendingJobs    { get; set; }
    public long SuccessfulJobs { get; set; }
}
