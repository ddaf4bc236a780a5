/*
 * Exercises the broker's SecureStorage HTTP endpoints end to end through the shared BrokerFixture:
 * storing, reading back, updating and deleting files, both at once and through deferred background
 * saves and deletes. Each test stores its own file with broker.Store and checks the outcome
 * through broker.Get, direct database reads and the fixture's network log. All classes in the
 * "broker" collection share one fixture, so a test that takes a peer offline restores it before
 * finishing.
 */
using System.Net;
using System.Net.Http.Json;
using Broker.Application.BackgroundServices.Commands;
using Xunit;

namespace Broker.Tests;

[Collection("broker")]
public class SecureStorageTests(BrokerFixture broker)
{
    [Fact]
    public async Task StoredPayloadsAndMetadataReadBackExactly()
    {
        // Two files with different metadata are stored so the reads below can show that each
        // identifier returns its own payload and metadata, not the other's.
        var first = await broker.Store(new { Payload = "first payload", Metadata = new Dictionary<string, string> { ["kind"] = "one" } });
        // The 600,000-character payload ends in a non-ASCII "ü", so an exact match on read proves
        // that neither the length nor the final multi-byte character was lost.
        var second = await broker.Store(new { Payload = new string('z', 600_000) + "ü", Metadata = new Dictionary<string, string> { ["kind"] = "two" } });

        var (_, firstFile) = await broker.Get(first);
        Assert.Equal("first payload", firstFile!["payload"]!.GetValue<string>());
        Assert.Equal("one", firstFile["metadata"]!["kind"]!.GetValue<string>());
        // A plain store with no destination group is reported as held at two endpoints.
        Assert.Equal(2, firstFile["endpoints"]!.GetValue<int>());

        var (_, secondFile) = await broker.Get(second);
        Assert.Equal(new string('z', 600_000) + "ü", secondFile!["payload"]!.GetValue<string>());
        Assert.Equal("two", secondFile["metadata"]!["kind"]!.GetValue<string>());
    }

    [Fact]
    public async Task UpdateReplacesThePayload()
    {
        var id = await broker.Store(new { Payload = "before" });
        // The update also replaces the metadata; without UseDeferredSave it is applied inline and
        // answers NoContent rather than Accepted.
        var response = await broker.Client.PutAsJsonAsync($"SecureStorage/{id}", new { Payload = "after", Metadata = new Dictionary<string, string> { ["v"] = "2" } });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);

        var (_, file) = await broker.Get(id);
        Assert.Equal("after", file!["payload"]!.GetValue<string>());
        Assert.Equal("2", file["metadata"]!["v"]!.GetValue<string>());
        // The endpoint count is still 2 after the update, so replacing the payload does not change
        // where the file is held.
        Assert.Equal(2, file["endpoints"]!.GetValue<int>());
    }

    [Fact]
    public async Task DeleteLeavesTheFileUnknown()
    {
        var id = await broker.Store(new { Payload = "to delete" });
        // The backend identifier is read before deleting, because the row is gone afterwards and
        // the network log entry is keyed by this identifier.
        var backendIdentifier = broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id).BackendIdentifier);

        Assert.Equal(HttpStatusCode.NoContent, (await broker.Client.DeleteAsync($"SecureStorage/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await broker.Get(id)).Status);
        // This log line shows that the backend delete call was made for that identifier and
        // reported True.
        Assert.Contains($"BrokerDeleteFile {backendIdentifier}: True", BrokerFixture.NetworkLog());
    }

    [Fact]
    public async Task DeferredSaveUpdateAndDeleteLand()
    {
        // With UseDeferredSave the content is written by background work, so the read is polled
        // with Eventually instead of being checked at once.
        var id = await broker.Store(new { Payload = "deferred", UseDeferredSave = true });
        // The null-conditional chain turns a missing body before the save lands into a false poll
        // result rather than an exception.
        Assert.True(await BrokerFixture.Eventually(async () => (await broker.Get(id)).Body?["payload"]?.GetValue<string>() == "deferred"));

        var update = await broker.Client.PutAsJsonAsync($"SecureStorage/{id}", new { Payload = "deferred again", UseDeferredSave = true });
        // A deferred update answers Accepted rather than NoContent, because the change has not
        // been applied yet when the call returns.
        Assert.Equal(HttpStatusCode.Accepted, update.StatusCode);
        Assert.True(await BrokerFixture.Eventually(async () => (await broker.Get(id)).Body?["payload"]?.GetValue<string>() == "deferred again"));

        // A deferred delete is chosen by the useDeferredDelete query flag, not by a body field.
        Assert.Equal(HttpStatusCode.Accepted, (await broker.Client.DeleteAsync($"SecureStorage/{id}?useDeferredDelete=true")).StatusCode);
        Assert.True(await BrokerFixture.Eventually(async () => (await broker.Get(id)).Status == HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task RequestsThatBreakTheRulesAreRefused()
    {
        // An empty payload is refused as BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await broker.Client.PostAsJsonAsync("SecureStorage", new { Payload = "" })).StatusCode);

        var unknownGroup = await broker.Client.PostAsJsonAsync("SecureStorage", new { Payload = "x", DestinationGroup = "no-such-group" });
        // An unknown destination group surfaces as a server error, and its body carries the
        // message checked next.
        Assert.Equal(HttpStatusCode.InternalServerError, unknownGroup.StatusCode);
        Assert.Contains("Invalid or unknown group name", await unknownGroup.Content.ReadAsStringAsync());

        var id = await broker.Store(new { Payload = "mine", RestrictToCallingApplication = "owner" });
        // Even the owning application gets BadRequest when it asks for neither payload nor
        // metadata.
        Assert.Equal(HttpStatusCode.BadRequest, (await broker.Get(id, "owner", includePayload: false, includeMetadata: false)).Status);
        // Another caller gets NotFound, the same answer as the random unknown identifier checked
        // below.
        Assert.Equal(HttpStatusCode.NotFound, (await broker.Get(id, "someone-else")).Status);
        Assert.Equal("mine", (await broker.Get(id, "owner")).Body!["payload"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await broker.Get(Guid.NewGuid().ToString())).Status);
    }

    [Fact]
    public async Task AFileWithACopyThatCannotBeRemovedIsRetriedLater()
    {
        var id = await broker.Store(new { Payload = "stubborn" });
        // With peer B offline its copy cannot be removed, so the delete fails with one location
        // left and the row is only flagged ToBeDeleted. The finally block brings B back so later
        // tests sharing the fixture find it online.
        await broker.SetPeerOnline(BrokerFixture.B, false);
        try
        {
            var response = await broker.Client.DeleteAsync($"SecureStorage/{id}");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("remains in 1 locations", await response.Content.ReadAsStringAsync());
            Assert.True(broker.Database(db => db.SecureFiles.Single(f => f.FileIdentifier == id).ToBeDeleted));
        }
        finally
        {
            await broker.SetPeerOnline(BrokerFixture.B, true);
        }

        // B is marked offline until its online state is refreshed; then the retry removes the file.
        await broker.Send(new UpdateEndpointOnlineStatusCommand());
        // Confirms that the refresh took effect before the retry runs, so a failure below points
        // at the retry itself.
        Assert.True(broker.Database(db => db.Endpoints.Single(e => e.ProfileIdentifier == BrokerFixture.B).IsOnline));
        await broker.Send(new RetryDeleteCommand());
        // RetryDeleteCommand removes the flagged file's row entirely, not only its remaining
        // location.
        Assert.False(broker.Database(db => db.SecureFiles.Any(f => f.FileIdentifier == id)));
    }
}
