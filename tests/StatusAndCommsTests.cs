/*
 * Covers the broker's status report, the local poller's session flag and loopback-only filter,
 * transfer-start validation, and subscribing and unsubscribing over the Comms endpoints. Tests run
 * against the shared BrokerFixture host and compare HTTP answers with rows read straight from the
 * database. Some resolve the filter from the host's services or send commands directly with
 * broker.Send. Tests that change a setting restore it in a finally block so later tests in the
 * collection see the usual state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Broker.api.Filters;
using Broker.Application.Subscribe.Commands;
using Broker.Domain.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Broker.Tests;

[Collection("broker")]
public class StatusAndCommsTests(BrokerFixture broker)
{
    [Fact]
    public async Task StatusMatchesTheDatabase()
    {
        // Storing into group alpha makes sure that group exists and is listed in the status
        // groups.
        await broker.Store(new { Payload = "counted", DestinationGroup = "alpha" });

        var status = JsonNode.Parse(await broker.Client.GetStringAsync("Status"))!;

        Assert.True(status["isOnline"]!.GetValue<bool>());
        // Each total is compared with a fresh database count rather than a fixed number, since
        // other tests in the shared fixture leave their own rows behind.
        Assert.Equal(broker.Database(db => db.SecureFiles.Count()), status["totalSecureFiles"]!.GetValue<int>());
        Assert.Equal(broker.Database(db => db.SecureFileLocations.Count()), status["totalSecureFileLocations"]!.GetValue<int>());
        Assert.Equal(broker.Database(db => db.Endpoints.Count()), status["totalEndpoints"]!.GetValue<int>());
        // filesOutOfSyncCount must equal the number of files not yet fully synchronised.
        Assert.Equal(broker.Database(db => db.SecureFiles.Count(f => !f.IsFullySynchronised)), status["syncStatus"]!["filesOutOfSyncCount"]!.GetValue<int>());
        var alpha = status["groups"]!.AsArray().Single(g => g!["name"]!.GetValue<string>() == "alpha")!;
        var members = alpha["endpoints"]!.AsArray().Select(e => e!["profileIdentifier"]!.GetValue<string>()).ToList();
        Assert.Contains(BrokerFixture.A, members);
        Assert.Contains(BrokerFixture.B, members);
        Assert.NotNull(status["backgroundQueueStatus"]);
    }

    [Fact]
    public async Task SessionIsOpenOnlyWhileAReadIsInFlight()
    {
        var id = await broker.Store(new { Payload = "slow read" });
        // Before any read starts, no session is open.
        Assert.False(await broker.Client.GetFromJsonAsync<bool>("LocalPoller/IsSessionOpen"));

        // The read is started without awaiting, so the flag can be polled while it is in flight.
        var read = broker.Get(id);
        var seenOpen = false;
        // Polling stops as soon as the flag is seen open; if the read completes first, seenOpen
        // stays false and the assertion fails.
        while (!read.IsCompleted && !seenOpen)
            seenOpen = await broker.Client.GetFromJsonAsync<bool>("LocalPoller/IsSessionOpen");
        Assert.True(seenOpen);
        Assert.Equal(HttpStatusCode.OK, (await read).Status);

        // Once the read has completed, the session is closed again.
        Assert.False(await broker.Client.GetFromJsonAsync<bool>("LocalPoller/IsSessionOpen"));
    }

    [Fact]
    public void LocalPollerRefusesCallersOffLoopback()
    {
        // The filter is resolved from a scope and called directly with hand-built contexts, so the
        // remote address can be chosen freely.
        using var scope = broker.Host.Services.CreateScope();
        var filter = scope.ServiceProvider.GetRequiredService<LocalConnectionOnlyActionFilter>();
        ActionExecutingContext CallFrom(string address)
        {
            var httpContext = new DefaultHttpContext();
            httpContext.Connection.RemoteIpAddress = IPAddress.Parse(address);
            // Only the remote address is set on the context; the controller argument is null.
            return new ActionExecutingContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), new Dictionary<string, object?>(), null!);
        }

        // A loopback caller passes without an exception, while a non-loopback address raises
        // UnauthorizedAccessException.
        filter.OnActionExecuting(CallFrom("127.0.0.1"));
        Assert.Throws<UnauthorizedAccessException>(() => filter.OnActionExecuting(CallFrom("192.0.2.10")));
    }

    [Fact]
    public async Task ValidateTransferStartAcceptsOnlyFilesInFlight()
    {
        // A fresh hash keeps this in-flight row from being confused with rows from other tests.
        var hash = Guid.NewGuid().ToString("N");
        // The InflightFile row is added straight to the database, recording C as the profile for
        // this hash.
        broker.Database(db => db.InflightFiles.Add(new InflightFile { FileHash = hash, ProfileId = BrokerFixture.C }));

        async Task<bool> Validate(string fileHash, string recipient, string sender) =>
            await (await broker.Client.PostAsync($"Comms/ValidateTransferStart?fileHash={fileHash}&recipientId={recipient}&senderId={sender}", null)).Content.ReadFromJsonAsync<bool>();

        // C is accepted in either the recipient or the sender position.
        Assert.True(await Validate(hash, BrokerFixture.C, "someone"));
        Assert.True(await Validate(hash, "someone", BrokerFixture.C));
        // A transfer where neither party is the recorded profile is refused, and so is an unknown
        // hash even with C on both sides.
        Assert.False(await Validate(hash, BrokerFixture.A, BrokerFixture.B));
        Assert.False(await Validate(Guid.NewGuid().ToString("N"), BrokerFixture.C, BrokerFixture.C));
    }

    [Fact]
    public async Task SubscribeMovesGroupsAndUnsubscribeRemoves()
    {
        // Subscribing C twice replaces its group: afterwards it belongs only to second, and the
        // now unused group first no longer exists.
        Assert.Equal(HttpStatusCode.NoContent, (await broker.Subscribe(BrokerFixture.C, "first")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await broker.Subscribe(BrokerFixture.C, "second")).StatusCode);

        Assert.Equal(new[] { "second" }, broker.Database(db => db.EndpointGroups.Where(g => g.Endpoint.ProfileIdentifier == BrokerFixture.C).Select(g => g.Group.Name).ToArray()));
        Assert.False(broker.Database(db => db.Groups.Any(g => g.Name == "first")));

        var unsubscribe = await broker.Client.PostAsJsonAsync("Comms/UnsubscribeFromBroker", new { ProfileIdentifier = BrokerFixture.C, broker.PasswordHash });
        Assert.Equal(HttpStatusCode.NoContent, unsubscribe.StatusCode);
        // Unsubscribing removes the endpoint and also its group second.
        Assert.False(broker.Database(db => db.Endpoints.Any(e => e.ProfileIdentifier == BrokerFixture.C)));
        Assert.False(broker.Database(db => db.Groups.Any(g => g.Name == "second")));

        var again = await broker.Client.PostAsJsonAsync("Comms/UnsubscribeFromBroker", new { ProfileIdentifier = BrokerFixture.C, broker.PasswordHash });
        // Repeating the unsubscribe for an endpoint that no longer exists is a server error.
        Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
    }

    [Fact]
    public async Task SubscribeRefusesWrongPasswordUnknownProfileAndWhenDisabled()
    {
        // A wrong password hash is refused for both subscribe and unsubscribe.
        var wrongPassword = await broker.Client.PostAsJsonAsync("Comms/SubscribeToBroker", new { ProfileIdentifier = BrokerFixture.C, Groups = new[] { "x" }, PasswordHash = "wrong" });
        Assert.Equal(HttpStatusCode.InternalServerError, wrongPassword.StatusCode);
        var wrongUnsubscribe = await broker.Client.PostAsJsonAsync("Comms/UnsubscribeFromBroker", new { ProfileIdentifier = BrokerFixture.A, PasswordHash = "wrong" });
        Assert.Equal(HttpStatusCode.InternalServerError, wrongUnsubscribe.StatusCode);

        // An unknown profile fails over HTTP as a bare server error, while sending the command
        // directly exposes the underlying "Unknown profile" message.
        Assert.Equal(HttpStatusCode.InternalServerError, (await broker.Subscribe(Guid.NewGuid().ToString(), "x")).StatusCode);
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => broker.Send(new SubscribeCommand { ProfileIdentifier = Guid.NewGuid().ToString(), Groups = new List<string> { "x" }, PasswordHash = broker.PasswordHash }));
        Assert.Equal("Unknown profile", unknown.Message);

        // Subscribers are switched off by editing the setting in the database, and the finally
        // block switches them back on for later tests.
        broker.Database(db => db.Settings.First(s => s.Key == "EnableSubscribers").Value = "false");
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, (await broker.Subscribe(BrokerFixture.C, "x")).StatusCode);
        }
        finally
        {
            broker.Database(db => db.Settings.First(s => s.Key == "EnableSubscribers").Value = "true");
        }

        // None of the refused attempts left an endpoint for C behind.
        Assert.False(broker.Database(db => db.Endpoints.Any(e => e.ProfileIdentifier == BrokerFixture.C)));
    }
}
