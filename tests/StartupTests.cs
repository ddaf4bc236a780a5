/*
 * Checks what host startup leaves behind: the health endpoint answers, the Settings table holds
 * the seeded keys, sensitive metadata is encrypted at rest, and the expected recurring jobs are
 * registered. Settings and jobs are read through the shared fixture, while the encryption check
 * opens the SQLite file directly.
 */
using System.Net;
using Xunit;

namespace Broker.Tests;

[Collection("broker")]
public class StartupTests(BrokerFixture broker)
{
    [Fact]
    public async Task StartMakesTheDatabaseSeedsSettingsAndSchedulesTheJobs()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await broker.Client.GetAsync("Comms/HealthCheck")).StatusCode);

        var settings = broker.Database(db => db.Settings.ToDictionary(s => s.Key, s => s.Value));
        // Only EndpointId and MaxFailedSyncs are checked against fixed values; the keys in the
        // loop below only need to exist.
        Assert.Equal("874f8e60-a661-453b-abaa-3de1759038e9", settings["EndpointId"]);
        Assert.Equal("5", settings["MaxFailedSyncs"]);
        foreach (var key in new[] { "CentralServerId", "PrivateNetworkDomain", "SharedServiceTokenClientId", "ServiceTokenSecret", "ChunkSize",
                     "ConcurrentChunkTransferLimit", "EnableSubscribers", "SubscriberPassword", "LastCheckIsOnline", "LastCheckIsOnlineTimeStamp",
                     "CFTunnelIdentifier", "ServiceLastRunValidateTokens", "ServiceLastRunPublishProfile", "WanIP", "LocalIP", "ProcessorType" })
            Assert.Contains(key, settings.Keys);
        // Hostname, OperatingSystem and AppVersion must hold a value, not merely be present.
        Assert.False(string.IsNullOrEmpty(settings["Hostname"]));
        Assert.False(string.IsNullOrEmpty(settings["OperatingSystem"]));
        Assert.False(string.IsNullOrEmpty(settings["AppVersion"]));

        // Sensitive columns are stored encrypted and read back plain.
        var id = await broker.Store(new { Payload = "sensitive", Metadata = new Dictionary<string, string> { ["k"] = "plain value" } });
        Assert.Equal("plain value", (await broker.Get(id)).Body!["metadata"]!["k"]!.GetValue<string>());
        // A raw connection bypasses the application's data layer, so the value read is what sits
        // on disk. It must differ from the plain text that the API returned above.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={broker.Folder}/broker.db");
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM SecureFileMetadata WHERE Key = $key";
        command.Parameters.AddWithValue("$key", "k");
        Assert.NotEqual("plain value", command.ExecuteScalar());

        var jobs = broker.RecurringJobs;
        // Exactly nine recurring jobs are registered, file sync runs every fifteen minutes, and
        // EnsureLocalEndpointIsOnlineCommand is not among them.
        Assert.Equal(9, jobs.Count);
        Assert.Contains(jobs, job => job.Id == "SyncFilesCommand" && job.Cron == "*/15 * * * *");
        Assert.Contains(jobs, job => job.Id == "ValidateTokenCommand");
        Assert.DoesNotContain(jobs, job => job.Id == "EnsureLocalEndpointIsOnlineCommand");
    }
}
