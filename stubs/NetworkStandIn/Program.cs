// Stand-in for the private network that the broker reaches as https://{id}.{PrivateNetworkDomain}.
// One program plays every peer, chosen by the request's Host:
//   {CentralServerId}  the central server (tokens, profiles, billing, health checks);
//   {endpoint guid}    a cold-storage endpoint from the Endpoints list, keeping files in memory;
//   anything else      the broker itself, forwarded to its loopback port as the tunnel does.
// POST /StandIn/Offline/{id} and /StandIn/Online/{id} stop and resume playing a peer.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Broker.Application.Common.Concrete;
using Broker.Application.Common.Models;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var centralServerId = config["CentralServerId"];
var brokerPort = config["BrokerPort"];
var endpoints = config.GetSection("Endpoints").Get<string[]>().ToDictionary(id => id, id => new StorageEndpoint(id), StringComparer.OrdinalIgnoreCase);
var offline = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
var clientIds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var encryption = new ThreeKeyEncryptionService();
var brokerClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
var networkClient = new HttpClient();

builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, int.Parse(config["Port"] ?? "443"),
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(config["CertificateFile"], config["KeyFile"]))));
var app = builder.Build();

void Log(string peer, string message) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} [{peer}] {message}");

app.Run(async context =>
{
    var request = context.Request;
    var peer = request.Host.Host.Split('.')[0];
    var path = request.Path.Value!.Trim('/');
    request.EnableBuffering();
    var body = await new StreamReader(request.Body, leaveOpen: true).ReadToEndAsync();
    request.Body.Position = 0;

    if (path.StartsWith("StandIn/", StringComparison.OrdinalIgnoreCase))
    {
        var parts = path.Split('/');
        if (parts[1].Equals("Offline", StringComparison.OrdinalIgnoreCase)) offline[parts[2]] = true;
        else offline.TryRemove(parts[2], out _);
        Log("stand-in", $"{parts[2]} is now {parts[1].ToLower()}");
        return;
    }

    if (offline.ContainsKey(peer))
    {
        Log(peer, $"offline: refused {path}");
        context.Response.StatusCode = 503;
        return;
    }

    if (peer.Equals(centralServerId, StringComparison.OrdinalIgnoreCase))
    {
        await Central(context, path, body);
    }
    else if (endpoints.TryGetValue(peer, out var endpoint))
    {
        await Endpoint(context, endpoint, path.StartsWith("Comms/", StringComparison.OrdinalIgnoreCase) ? path[6..] : path, body);
    }
    else
    {
        await ForwardToBroker(context, body);
    }
});

async Task Central(HttpContext context, string path, string body)
{
    var form = context.Request.HasFormContentType ? context.Request.Form : null;
    Log("central", $"{path} {context.Request.QueryString} {body}");
    switch (path.ToLowerInvariant())
    {
        case "connectiontest/avaliable":
        case "publish/billingevent":
        case "publish/profile":
        case "healthcheck":
            return;
        case "privatenetwork/joinnetwork":
            // One client id per joining name, kept across joins; each join rotates its secret.
            var tunnelId = Guid.NewGuid().ToString();
            var fqdn = context.Request.Query["fqdn"].FirstOrDefault() ?? form?["fqdn"];
            await context.Response.WriteAsJsonAsync(new Token
            {
                ClientId = clientIds.GetOrAdd(fqdn ?? "", _ => Guid.NewGuid().ToString()),
                Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                CloudflareConfiguration = new CloudflareConfiguration
                {
                    AccountTag = "stand-in", TunnelID = tunnelId, TunnelName = fqdn,
                    TunnelSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                }
            });
            return;
        case "profiles/searchprofiles":
            var value = context.Request.Query["value"].ToString();
            await context.Response.WriteAsJsonAsync(endpoints.Keys
                .Where(id => id.Equals(value, StringComparison.OrdinalIgnoreCase) && !offline.ContainsKey(id))
                .Select(id => new BriefProfile { ProfileIdentifier = id, LegalName = "Stand-in endpoint " + id[..8] }));
            return;
        default:
            context.Response.StatusCode = 404;
            return;
    }
}

async Task Endpoint(HttpContext context, StorageEndpoint endpoint, string path, string body)
{
    var request = context.Request;
    string Param(string name) => request.Query[name].FirstOrDefault() ?? (request.HasFormContentType ? request.Form[name].FirstOrDefault() : null);

    switch (path.ToLowerInvariant())
    {
        case "healthcheck":
            context.Response.StatusCode = 204;
            return;

        case "begintransfer":
        {
            var sender = Param("sender");
            var fileHash = Param("fileHash");
            // Third leg: the sender must confirm that it is really sending this file to us.
            var validation = await networkClient.PostAsync(
                $"https://{sender}.{request.Host.Host.Split('.', 2)[1]}/Comms/ValidateTransferStart?fileHash={fileHash}&recipientId={endpoint.Id}&senderId={sender}", null);
            var valid = validation.IsSuccessStatusCode && (await validation.Content.ReadAsStringAsync()).Trim() == "true";
            Log(endpoint.Id, $"BeginTransfer {fileHash} from {sender}: ValidateTransferStart {valid}");
            if (!valid)
            {
                await context.Response.WriteAsJsonAsync(new BeginRequestModel { Error = "Third leg validation failed", PreventTransfer = true });
                return;
            }

            endpoint.Transfers[fileHash] = new Transfer(sender, int.Parse(Param("fileSize")));
            await context.Response.WriteAsJsonAsync(new BeginRequestModel
            {
                TempFileName = Guid.NewGuid().ToString(), MaxConcurrentTransfers = 4,
                PublicKey = Convert.ToBase64String(endpoint.Certificate.Export(X509ContentType.Cert))
            });
            return;
        }

        case "receivechunk":
        {
            var chunk = JsonSerializer.Deserialize<ChunkBody>(body, json)!;
            if (!endpoint.Transfers.TryGetValue(chunk.FileHash, out var transfer))
            {
                await context.Response.WriteAsync("false");
                return;
            }

            transfer.Chunks[chunk.PartNumber] = (chunk.Chunk, endpoint.Unwrap(chunk.PassPhrase));
            Log(endpoint.Id, $"ReceiveChunk {chunk.PartNumber} of {chunk.FileHash}");
            await context.Response.WriteAsync("true");
            return;
        }

        case "endtransfer":
        {
            var fileHash = Param("fileHash");
            if (!endpoint.Transfers.TryRemove(fileHash, out var transfer))
            {
                await context.Response.WriteAsync("false");
                return;
            }

            var fileName = encryption.Decrypt(Param("fileName"), new[] { endpoint.Unwrap(Param("fileNamePassword")) });
            endpoint.Files[fileName] = new StoredFile(fileHash, transfer.FileSize, transfer.Chunks.OrderBy(c => c.Key).Select(c => c.Value).ToList());
            Log(endpoint.Id, $"EndTransfer {fileHash}: stored as {fileName} ({transfer.Chunks.Count} chunks)");
            await context.Response.WriteAsync("true");
            return;
        }

        case "isfileavailableforrecall":
        {
            var fileName = Param("fileName");
            var found = endpoint.Files.TryGetValue(fileName, out var file);
            Log(endpoint.Id, $"IsFileAvailableForRecall {fileName}: {found}");
            await context.Response.WriteAsJsonAsync(found
                ? new FileDetails { FileName = fileName, Bytes = file!.Bytes, FileHash = file.Hash }
                : new FileDetails { FileName = "" });
            return;
        }

        case "litestartdownload":
        {
            var model = JsonSerializer.Deserialize<LiteStartDownloadModel>(body, json)!;
            if (!endpoint.Files.TryGetValue(model.FileName, out var file))
            {
                context.Response.StatusCode = 404;
                return;
            }

            var pem = Encoding.UTF8.GetString(Convert.FromBase64String(model.PublicCertificate));
            endpoint.Downloads[file.Hash + "|" + model.ProfileIdentifier] = (X509Certificate2.CreateFromPem(pem), file);
            Log(endpoint.Id, $"LiteStartDownload {model.FileName} for {model.ProfileIdentifier}");
            await context.Response.WriteAsJsonAsync(new { Hash = file.Hash, Chunks = file.Chunks.Count - 1 });
            return;
        }

        case "litedownloadchunk":
        {
            var number = int.Parse(Param("chunkNumber"));
            if (!endpoint.Downloads.TryGetValue(Param("fileHash") + "|" + Param("profileIdentifier"), out var download) || number >= download.File.Chunks.Count)
            {
                context.Response.StatusCode = 404;
                return;
            }

            // The chunk as received; its password wrapped again for the caller's one-time certificate.
            var (data, password) = download.File.Chunks[number];
            using var rsa = download.Certificate.GetRSAPublicKey()!;
            await context.Response.WriteAsJsonAsync(new LiteReceiveChunkResponse
            {
                Chunk = data,
                Password = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.OaepSHA256))
            });
            return;
        }

        case "liteendtransfer":
            Log(endpoint.Id, $"LiteEndTransfer {body}");
            return;

        case "brokerdeletefile":
        {
            var model = JsonSerializer.Deserialize<DeleteFileRequestModel>(body, json)!;
            var removed = endpoint.Files.TryRemove(model.FileName, out _);
            Log(endpoint.Id, $"BrokerDeleteFile {model.FileName}: {removed}");
            context.Response.StatusCode = removed ? 200 : 404;
            return;
        }

        default:
            context.Response.StatusCode = 404;
            return;
    }
}

async Task ForwardToBroker(HttpContext context, string body)
{
    var request = context.Request;
    var forward = new HttpRequestMessage(new HttpMethod(request.Method), $"https://127.0.0.1:{brokerPort}{request.Path}{request.QueryString}");
    if (body.Length > 0)
    {
        forward.Content = new StringContent(body);
        forward.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(request.ContentType ?? "text/plain");
    }

    try
    {
        var response = await brokerClient.SendAsync(forward);
        context.Response.StatusCode = (int)response.StatusCode;
        var content = await response.Content.ReadAsStringAsync();
        Log("broker", $"{request.Method} {request.Path}{request.QueryString} -> {(int)response.StatusCode} {content}");
        if (response.Content.Headers.ContentType != null) context.Response.ContentType = response.Content.Headers.ContentType.ToString();
        if (content.Length > 0) await context.Response.WriteAsync(content);
    }
    catch (HttpRequestException e)
    {
        Log("broker", $"{request.Method} {request.Path} -> unreachable: {e.Message}");
        context.Response.StatusCode = 502;
    }
}

app.Run();

record ChunkBody(string FileHash, string Chunk, int PartNumber, string PassPhrase);
record Transfer(string Sender, int FileSize)
{
    public ConcurrentDictionary<int, (string Data, string Password)> Chunks { get; } = new();
}
record StoredFile(string Hash, int Bytes, List<(string Data, string Password)> Chunks);

class StorageEndpoint(string id)
{
    public string Id { get; } = id;
    public X509Certificate2 Certificate { get; } = CreateCertificate(id);
    public ConcurrentDictionary<string, Transfer> Transfers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, StoredFile> Files { get; } = new();
    public ConcurrentDictionary<string, (X509Certificate2 Certificate, StoredFile File)> Downloads { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Recovers a password that a sender wrapped with this endpoint's public key.</summary>
    public string Unwrap(string wrapped)
    {
        using var rsa = Certificate.GetRSAPrivateKey()!;
        return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(wrapped), RSAEncryptionPadding.OaepSHA256));
    }

    static X509Certificate2 CreateCertificate(string id)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + id, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
