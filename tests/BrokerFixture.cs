using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Broker.api;
using Broker.api.Helpers;
using Broker.Application.Common.Concrete;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Hangfire;
using Hangfire.Storage;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Broker.Tests;

/// <summary>
/// One broker for the whole run, started the way Program starts it (its host builder and Startup,
/// Kestrel on the configured loopback port), with its databases in a folder of its own. The
/// network stand-in (stubs/network.sh, run by run.sh test) plays the peers A, B and C.
/// </summary>
public class BrokerFixture : IAsyncLifetime
{
    /// <summary>
    /// Peer identifiers used as profile identifiers; A and B are subscribed at start, C is not.
    /// </summary>
    public const string A = "3f1c8a52-7d4e-4b8a-9c1e-5a6b7c8d9e01";
    public const string B = "8b2d9e63-1a5f-4c7b-8d2e-6f7a8b9c0d12";
    public const string C = "c4e5f6a7-2b3c-4d5e-9f60-718293a4b5c6";

    public IWebHost Host { get; private set; } = null!;
    public List<RecurringJobDto> RecurringJobs { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "broker-tests-" + Guid.NewGuid());
    public IConfiguration Configuration { get; } = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
    /// <summary>
    /// Computed on each read from a fixed password, so every subscription sends the same hash.
    /// </summary>
    public string PasswordHash => "subscriber-password".ComputeSha256Hash()!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        // Stored in the static Startup field so that the Kestrel listener and the client base
        // address below use the same port.
        Startup.LocalServerPort = PortHelper.GetFreePort(Configuration.GetValue<string>("Hosting:LocalPort"));
        var certificate = new BouncyCastleCertificateGenerator().GenerateSelfSigned(TimeSpan.FromDays(1), "ncphost", "", 2048);

        Host = Program.CreateWebHostBuilder(new[]
            {
                $"--ConnectionStrings:BrokerDatabase=Data Source={Folder}/broker.db",
                $"--ConnectionStrings:HangfireDatabase={Folder}/hangfire.db",
                $"--HotFileDirectory={Folder}/hot-files"
            })
            .UseKestrel(options => options.Listen(IPAddress.Loopback, Startup.LocalServerPort, listen => listen.UseHttps(certificate)))
            .UseContentRoot(AppContext.BaseDirectory)
            .Build();
        // Every call further down needs the started host: its services, its Hangfire storage and
        // its listening port.
        await Host.StartAsync();

        // The jobs that start scheduled are kept for the start test, then unscheduled, so that no
        // run of theirs overlaps a test's own.
        await Eventually(() => Task.FromResult(JobStorage.Current.GetConnection().GetRecurringJobs().Count == 9));
        RecurringJobs = JobStorage.Current.GetConnection().GetRecurringJobs();
        RecurringJobs.ForEach(job => RecurringJob.RemoveIfExists(job.Id));

        // The callback returns true for every certificate, so the client accepts the self-signed
        // one generated above.
        Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{Startup.LocalServerPort}/"),
            Timeout = TimeSpan.FromMinutes(3)
        };

        // Each subscription must answer 204 No Content, otherwise the whole fixture fails to
        // start.
        foreach (var endpoint in new[] { A, B })
            Assert.Equal(HttpStatusCode.NoContent, (await Subscribe(endpoint, "alpha")).StatusCode);
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
    }

    public Task<HttpResponseMessage> Subscribe(string endpoint, params string[] groups) =>
        Client.PostAsJsonAsync("Comms/SubscribeToBroker", new { ProfileIdentifier = endpoint, Groups = groups, PasswordHash });

    /// <summary>Stores a payload through POST /SecureStorage and returns the new file's identifier.</summary>
    public async Task<string> Store(object request)
    {
        var response = await Client.PostAsJsonAsync("SecureStorage", request);
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        Assert.True(response.IsSuccessStatusCode, body!.ToJsonString());
        // The property name is read exactly as the endpoint spells it in its response.
        return body!["identifer"]!.GetValue<string>();
    }

    public async Task<(HttpStatusCode Status, JsonObject? Body)> Get(string id, string callApplication = "tests", bool includePayload = true, bool includeMetadata = true)
    {
        var response = await Client.GetAsync($"SecureStorage/{id}?callApplication={callApplication}&includePayload={includePayload}&includeMetadata={includeMetadata}");
        var text = await response.Content.ReadAsStringAsync();
        // On a non-success status the body text is read but not parsed, and the tuple carries null
        // instead.
        return (response.StatusCode, response.IsSuccessStatusCode ? JsonNode.Parse(text)!.AsObject() : null);
    }

    /// <summary>Sends a command through the program's own mediator, in a scope of its own.</summary>
    public async Task<T> Send<T>(IRequest<T> request)
    {
        // A new scope per call gives scoped services, such as the database context, a fresh
        // instance that is disposed afterwards.
        using var scope = Host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public async Task Send(IRequest request)
    {
        using var scope = Host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>Reads or changes the database through the program's own context.</summary>
    public T Database<T>(Func<IApplicationDbContext, T> query)
    {
        using var scope = Host.Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var result = query(dbContext);
        // Changes are saved after every query, so a lambda that edits entities persists them. A
        // read-only query saves nothing, and the call blocks until the save finishes.
        dbContext.SaveChangesAsync().Wait();
        return result;
    }

    /// <summary>Makes the stand-in stop or resume playing a peer.</summary>
    public async Task SetPeerOnline(string id, bool online)
    {
        // First throws if the setting is missing, so the database must already hold both keys.
        var domain = Database(db => db.Settings.First(s => s.Key == "PrivateNetworkDomain").Value);
        var central = Database(db => db.Settings.First(s => s.Key == "CentralServerId").Value);
        // This client keeps default certificate checks, unlike the shared Client.
        using var client = new HttpClient();
        (await client.PostAsync($"https://{central}.{domain}/StandIn/{(online ? "Online" : "Offline")}/{id}", null)).EnsureSuccessStatusCode();
    }

    /// <summary>What the stand-in has logged so far.</summary>
    public static string NetworkLog()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder, one parent at a time, until a folder holding
        // stubs/.run/network.log is found.
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", ".run", "network.log")))
            folder = folder.Parent!;
        using var stream = new FileStream(Path.Combine(folder.FullName, "stubs", ".run", "network.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 30)
    {
        // Tries seconds × 2 times, half a second apart. With the default of 30, that is up to 60
        // checks over about 30 seconds plus the time each check takes.
        for (var i = 0; i < seconds * 2; i++)
        {
            if (await condition()) return true;
            await Task.Delay(500);
        }
        return false;
    }
}

/// <summary>
/// Test classes marked with the "broker" collection share this one fixture instance, so the broker
/// starts once for all of them.
/// </summary>
[CollectionDefinition("broker")]
public class BrokerCollection : ICollectionFixture<BrokerFixture>
{
}
