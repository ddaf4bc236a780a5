/*
 * Integration tests that send background-job commands through the shared BrokerFixture. They check
 * the effects in the database, in files under the broker folder, and in the text returned by
 * BrokerFixture.NetworkLog. All tests in the "broker" collection share one broker, and xUnit does
 * not run them in parallel. Tests that change settings, take peers offline or subscribe endpoint C
 * restore that state in finally blocks so later tests start from the same point.
 */
using System.Text.RegularExpressions;
using Broker.Application.BackgroundServices.Commands;
using Broker.Application.Common.Interfaces;
using Broker.Application.SecureStorage.Events;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Broker.Tests;

[Collection("broker")]
public class BackgroundJobTests(BrokerFixture broker)
{
    [Fact]
    public async Task ValidateTokenJoinsTheNetwork()
    {
        broker.Database(db => db.Settings.First(s => s.Key == "ServiceTokenClientId").Value = "");

        await broker.Send(new ValidateTokenCommand());

        var settings = broker.Database(db => db.Settings.ToDictionary(s => s.Key, s => s.Value));
        Assert.False(string.IsNullOrEmpty(settings["ServiceTokenClientId"]));
        Assert.False(string.IsNullOrEmpty(settings["CFTunnelIdentifier"]));
        // The new tunnel identifier must also appear in tunnelCredentials.json beside the test
        // binaries.
        Assert.Contains(settings["CFTunnelIdentifier"], File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tunnelCredentials.json")));

        // The next join keeps the client id and rotates the secret: the new secret is stored.
        broker.Database(db => db.Settings.First(s => s.Key == "ServiceLastRunValidateTokens").Value = "");
        await broker.Send(new ValidateTokenCommand());
        var rotated = broker.Database(db => db.Settings.ToDictionary(s => s.Key, s => s.Value));
        // The same client id with a new secret matches the network program's join handler. It
        // reuses one client id per fqdn through GetOrAdd and generates a random secret on every
        // call.
        Assert.Equal(settings["ServiceTokenClientId"], rotated["ServiceTokenClientId"]);
        Assert.NotEqual(settings["ServiceTokenSecret"], rotated["ServiceTokenSecret"]);
    }

    [Fact]
    public async Task ProfileAndHealthCheckReachTheCentralServer()
    {
        await broker.Send(new ProfilePublishCommand());
        await broker.Send(new HealthCheckPublishCommand());

        // The network log records each central-server request with its body, so the published
        // profile and health-check payloads can be found in it as text.
        var log = BrokerFixture.NetworkLog();
        Assert.Contains("Example Broker Ltd", log);
        Assert.Contains("\"OperatingSystem\":", log);
        Assert.NotEqual("", broker.Database(db => db.Settings.First(s => s.Key == "ServiceLastRunPublishProfile").Value));
    }

    [Fact]
    public async Task BillingThatFailsIsQueuedAndSentLater()
    {
        var central = broker.Database(db => db.Settings.First(s => s.Key == "CentralServerId").Value);
        var batch = Guid.NewGuid().ToString();
        // While the central server is offline, requests to it fail, so the billing event must stay
        // in AtlasDelayedCalls. A publish attempt during the outage must also leave it there.
        await broker.SetPeerOnline(central, false);
        try
        {
            await broker.Send(new SendBillingDataEvent { BatchIdentifier = batch, PayloadBytes = 10, ReceivingEndpointCount = 2 });
            // ToList loads the rows first, so Contains runs in memory on the loaded CallData
            // values.
            Assert.True(broker.Database(db => db.AtlasDelayedCalls.ToList().Any(c => c.CallData.Contains(batch))));

            await broker.Send(new PublishDelayedCallsCommand());
            Assert.True(broker.Database(db => db.AtlasDelayedCalls.ToList().Any(c => c.CallData.Contains(batch))));
        }
        finally
        {
            await broker.SetPeerOnline(central, true);
        }

        await broker.Send(new PublishDelayedCallsCommand());
        // This checks the whole table, so it also requires that no other test has left a delayed
        // call pending.
        Assert.False(broker.Database(db => db.AtlasDelayedCalls.Any()));
        Assert.Contains(batch, BrokerFixture.NetworkLog());
    }

    [Fact]
    public async Task ExpiredFilesAreRemoved()
    {
        var expired = await broker.Store(new { Payload = "expires", DeleteAfter = DateTime.UtcNow.AddDays(1) });
        var kept = await broker.Store(new { Payload = "stays", DeleteAfter = DateTime.UtcNow.AddDays(1) });
        // Both files are stored with DeleteAfter a day ahead, and only this one is moved into the
        // past. The command therefore has exactly one expired file to remove.
        broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == expired).DeleteAfter = DateTime.UtcNow.AddMinutes(-1));

        await broker.Send(new RemoveExpiredFilesCommand());

        Assert.False(broker.Database(db => db.SecureFiles.Any(f => f.FileIdentifier == expired)));
        Assert.True(broker.Database(db => db.SecureFiles.Any(f => f.FileIdentifier == kept)));
    }

    [Fact]
    public async Task SyncAddsCopiesToNewMembersAndRemovesThemFromLeavers()
    {
        var id = await broker.Store(new { Payload = "synced", DestinationGroup = "alpha" });
        // The first count of 2 shows the fixture's alpha group starts with two member endpoints,
        // each holding one copy.
        int Locations() => broker.Database(db => db.SecureFileLocations.Count(l => l.SecureFileId == db.SecureFiles.Single(f => f.FileIdentifier == id).Id));
        Assert.Equal(2, Locations());
        // A larger file, synced after the small one through the same client.
        var large = await broker.Store(new { Payload = new string('s', 300_000), DestinationGroup = "alpha" });
        var largeHash = broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == large).EncryptedFileHash);
        broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == large).LastSyncAttemptAt = DateTime.UtcNow);
        // This reads the chunk count from the EndTransfer log line for the large file at the given
        // endpoint. It gives an empty string when there is no such line, which is why A's count is
        // first checked as non-empty.
        string Chunks(string endpoint) => Regex.Match(BrokerFixture.NetworkLog(), $@"\[{endpoint}\] EndTransfer {largeHash}: stored as \S+ \((\d+) chunks\)", RegexOptions.IgnoreCase).Groups[1].Value;

        await broker.Subscribe(BrokerFixture.C, "alpha");
        try
        {
            await broker.Send(new SyncFilesCommand { DelayBetweenTransferSec = 0 });
            Assert.Equal(3, Locations());
            Assert.True(broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id).IsFullySynchronised));
            Assert.NotEqual("", Chunks(BrokerFixture.A));
            Assert.Equal(Chunks(BrokerFixture.A), Chunks(BrokerFixture.C));

            // Subscribing C with only gamma takes it out of alpha. The next sync then removes C's
            // copy, and the count returns to 2.
            await broker.Subscribe(BrokerFixture.C, "gamma");
            await broker.Send(new SyncFilesCommand { DelayBetweenTransferSec = 0 });
            Assert.Equal(2, Locations());
            Assert.Equal("synced", (await broker.Get(id)).Body!["payload"]!.GetValue<string>());
        }
        finally
        {
            // Unsubscribing C restores the original alpha membership for later tests.
            await broker.Client.PostAsync("Comms/UnsubscribeFromBroker", System.Net.Http.Json.JsonContent.Create(new { ProfileIdentifier = BrokerFixture.C, broker.PasswordHash }));
        }
    }

    [Fact]
    public async Task SyncCountsFailuresAndBlocksAfterMaxFailedSyncs()
    {
        var id = await broker.Store(new { Payload = "unreachable target", DestinationGroup = "alpha" });
        await broker.Subscribe(BrokerFixture.C, "alpha");
        await broker.SetPeerOnline(BrokerFixture.C, false);
        broker.Database(db => db.Settings.First(s => s.Key == "MaxFailedSyncs").Value = "2");
        try
        {
            // Only this file is due; the others wait an hour.
            broker.Database(db => db.SecureFiles.Where(f => f.FileIdentifier != id).ToList().Select(f => f.NextSyncAttemptAt = DateTime.UtcNow.AddHours(1)).Count());

            await broker.Send(new SyncFilesCommand { DelayBetweenTransferSec = 0 });
            var file = broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id));
            // After one failure with MaxFailedSyncs at 2, the file is rescheduled about an hour
            // ahead (asserted as more than 50 minutes) and is not yet blocked.
            Assert.Equal(1, file.FailedSyncAttempts);
            Assert.True(file.NextSyncAttemptAt > DateTime.UtcNow.AddMinutes(50));
            Assert.False(file.PreventFutureSyncAttempts);

            broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id).NextSyncAttemptAt = null);
            // With NextSyncAttemptAt cleared the file is due at once. This second failure reaches
            // the limit of 2 and sets PreventFutureSyncAttempts.
            await broker.Send(new SyncFilesCommand { DelayBetweenTransferSec = 0 });
            Assert.True(broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id).PreventFutureSyncAttempts));
        }
        finally
        {
            broker.Database(db => db.Settings.First(s => s.Key == "MaxFailedSyncs").Value = "5");
            // This clears every file's schedule, including those pushed an hour ahead above, so
            // later sync tests find them due.
            broker.Database(db => db.SecureFiles.ToList().Select(f => f.NextSyncAttemptAt = null).Count());
            await broker.SetPeerOnline(BrokerFixture.C, true);
            await broker.Client.PostAsync("Comms/UnsubscribeFromBroker", System.Net.Http.Json.JsonContent.Create(new { ProfileIdentifier = BrokerFixture.C, broker.PasswordHash }));
        }
    }

    [Fact]
    public async Task HotCacheHoldsFilesUntilKeepHotUntilPasses()
    {
        var hot = await broker.Store(new { Payload = "hot payload", KeepHotUntil = DateTime.UtcNow.AddDays(1) });
        var cooled = await broker.Store(new { Payload = "cooled payload", KeepHotUntil = DateTime.UtcNow.AddDays(1) });
        var folder = Path.Combine(broker.Folder, "hot-files");
        // The hot file is deleted from the cache folder so the command has to write it again. The
        // cooled file's KeepHotUntil is moved into the past so the command has to remove it.
        File.Delete(Path.Combine(folder, hot));
        broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == cooled).KeepHotUntil = DateTime.UtcNow.AddMinutes(-1));

        await broker.Send(new BuildHotFileCacheCommand());

        Assert.True(File.Exists(Path.Combine(folder, hot)));
        Assert.False(File.Exists(Path.Combine(folder, cooled)));
        // Read from the cache, not an endpoint.
        var (_, file) = await broker.Get(hot);
        Assert.Equal("hot payload", file!["payload"]!.GetValue<string>());
        // A null retrievedFromEndpoint shows the read was served from the hot cache rather than an
        // endpoint.
        Assert.Null(file["retrievedFromEndpoint"]);
    }

    [Fact]
    public async Task OnlineStateFollowsTheEndpoint()
    {
        bool IsOnline() => broker.Database(db => db.Endpoints.Single(e => e.ProfileIdentifier == BrokerFixture.B).IsOnline);
        // While B is offline its requests fail, so the status command must mark it offline. After
        // B comes back, the second run must mark it online again.
        await broker.SetPeerOnline(BrokerFixture.B, false);
        try
        {
            await broker.Send(new UpdateEndpointOnlineStatusCommand());
            Assert.False(IsOnline());
        }
        finally
        {
            await broker.SetPeerOnline(BrokerFixture.B, true);
        }

        await broker.Send(new UpdateEndpointOnlineStatusCommand());
        Assert.True(IsOnline());
    }
}
