/*
 * Client for one remote endpoint's HTTP API under "/Comms/", used both to push a payload to that
 * endpoint and to pull a file back from it. Send registers a transfer and gets back the receiver's
 * certificate and concurrency limit. It then splits the payload into chunks, encrypts each one
 * with a one-time password that is RSA-wrapped for the receiver, posts the chunks in parallel
 * through a dataflow pipeline, and closes with an end-transfer call carrying a separately
 * encrypted file name. Receive generates a one-time certificate, starts a download, fetches and
 * decrypts chunks one after another, and always reports the outcome back. Every request carries
 * the two access headers, and most calls go through a shared Polly retry policy; the health check
 * also keeps a cached online flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Factories.Params;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using RestSharp;
using Serilog;

namespace Broker.Application.Common.Concrete
{
    /// <summary>
    /// An instance is bound to one remote host for its lifetime. Per-transfer state in Send and
    /// Receive lives in locals, so only EndpointIsOnline and the public properties change between
    /// calls.
    /// </summary>
    public class NimbusClient : INimbusClient
    {
        private readonly RestClient _restClient;
        /// <summary>
        /// Built once in the constructor and copied onto every outgoing request as headers.
        /// </summary>
        private readonly Dictionary<string, string> _authHeaders;
        /// <summary>
        /// Number of payload bytes per chunk. The constructor ends up taking it from the
        /// "ChunkSize" setting.
        /// </summary>
        private int _chunkSize;
        /// <summary>
        /// Local ceiling on parallel chunk posts. Send may lower it per transfer but never raises
        /// it.
        /// </summary>
        private readonly int _concurrentTransfers;
        /// <summary>
        /// Identifies this side to the remote in download, recall, end-transfer and delete
        /// requests.
        /// </summary>
        private readonly string _myEndpointId;
        private readonly IEncryptionService _encryptionService;
        private readonly ICertificateGenerator _certificateGenerator;
        private readonly string _baseUrl;
        
        public string ProfileIdentifier { get; set; }
        /// <summary>
        /// Cached reachability. It starts from the construction parameters and only
        /// UpdateIsOnlineStatus changes it.
        /// </summary>
        private bool EndpointIsOnline { get; set; }
        public List<string> Groups { get; set; }
        public decimal ReadLatency { get; set; }
        public decimal WriteLatency { get; set; }
        public DateTime? LastRead { get; set; }
        public DateTime? LastWrite { get; set; }
        
        public NimbusClient(NimbusClientParams nimbusClientParams)
        {
            var privateNetworkDomain = nimbusClientParams.Settings.GetSetting("PrivateNetworkDomain").Value;
            _baseUrl = "https://" + nimbusClientParams.ProfileIdentifier+ "."+privateNetworkDomain;
            _restClient = new RestClient(_baseUrl + "/Comms/");
            // The parameter is in seconds and RestSharp's Timeout is in milliseconds, so 30
            // becomes 30000.
            _restClient.Timeout = nimbusClientParams.TimeoutSec * 1000;
            EndpointIsOnline = nimbusClientParams.IsOnline;
            _chunkSize = nimbusClientParams.ChunkSize;
            _concurrentTransfers = nimbusClientParams.ConcurrentTransfers;
            _encryptionService = nimbusClientParams.EncryptionService;
            _certificateGenerator = nimbusClientParams.CertificateGenerator;
            _myEndpointId = nimbusClientParams.Settings.GetSetting("EndpointId").Value;
            Groups = nimbusClientParams.Groups;
            ProfileIdentifier = nimbusClientParams.ProfileIdentifier;
            ReadLatency = nimbusClientParams.ReadLatency;
            WriteLatency = nimbusClientParams.WriteLatency;
            LastRead = nimbusClientParams.LastRead;
            LastWrite = nimbusClientParams.LastWrite;
            var tokenClientId = nimbusClientParams.Settings.GetSetting("ServiceTokenClientId").Value;
            var tokenClientSecret = nimbusClientParams.Settings.GetSetting("ServiceTokenSecret").Value;
            
            // These assignments replace the values taken from nimbusClientParams a few lines
            // above.
            _chunkSize = int.Parse(nimbusClientParams.Settings.GetSetting("ChunkSize").Value);
            _concurrentTransfers = int.Parse(nimbusClientParams.Settings.GetSetting("ConcurrentChunkTransferLimit").Value);

            _authHeaders = CreateAuthHeaders(tokenClientId, tokenClientSecret);
        }

        /// <summary>
        /// Maps the service token id and secret onto the two header names the remote side's access
        /// layer checks.
        /// </summary>
        private Dictionary<string, string> CreateAuthHeaders(string tokenClientId, string tokenClientSecret)
        {
            return new Dictionary<string, string>
            {
                ["CF-Access-Client-Id"] = tokenClientId,
                ["CF-Access-Client-Secret"] = tokenClientSecret,
            };
        }

        /// <summary>
        /// Returns the remote's end-transfer answer. It throws if the begin call fails or returns
        /// an error, or if any chunk still fails after its retries. Steps run in a fixed order:
        /// begin, parallel chunk posts, wait for every chunk, then the encrypted file name and end
        /// transfer.
        /// </summary>
        public async Task<bool> Send(string payload, string fileName, string fileHash, string senderIdentifer)
        {
            Log.Debug($"Processing file {fileHash} to {_restClient.BaseUrl}");

            Log.Debug("Chunk size for transfer > {0} < bytes", _chunkSize);
            
            // Sizes come from the UTF-8 byte count, not the string length, so multi-byte
            // characters count fully toward chunk boundaries.
            int fileSize = Encoding.UTF8.GetBytes(payload).Length;
            // Example: 10,000 bytes with a 4096-byte chunk size gives ceil(2.44) = 3 chunks, of
            // 4096, 4096 and 1808 bytes. An empty payload gives 0.
            int totalChunks = (int)Math.Ceiling((double)fileSize / _chunkSize);
            Log.Debug("Total Chunks > {0} < for fileSize > {1} <", totalChunks, fileSize);
            
            // Null here means the call threw or the response body deserialized to nothing. A reply
            // that parsed but carries Error is handled next.
            var beginRequestResponse = await BeginRequest(senderIdentifer, fileSize, totalChunks,fileHash);

            if (beginRequestResponse == null)
            {
                Log.Error($"Unable to connect to remote endpoint ({_restClient.BaseUrl}) to start transfer.");
                throw new Exception($"Unable to connect to remote endpoint ({_restClient.BaseUrl}) to start transfer.");
            }

            if (!string.IsNullOrEmpty(beginRequestResponse.Error))
            {
                Log.Error("Begin request error: {0}", beginRequestResponse.Error);
                throw new Exception("Connection to remote endpoint failed");
            }

            // Takes the smaller of the local and the receiver's limit. For example, 8 locally and
            // 4 from the receiver means at most 4 parallel posts for this transfer.
            var myConcurrentTransfers = _concurrentTransfers;
            // Use the lower of the two transfer limits
            if (beginRequestResponse.MaxConcurrentTransfers < myConcurrentTransfers)
            {
                Log.Debug("Receiving endpoint has requested only " + myConcurrentTransfers +
                          " chunk(s) to be sent concurrently.");
                myConcurrentTransfers = beginRequestResponse.MaxConcurrentTransfers;
            }

            // One random password protects every chunk of this transfer. Only its RSA-wrapped
            // form, keyed to the receiver's certificate, is sent with each chunk.
            var chunkPasswordRaw = StringExtensions.GeneratePassword(64);
            var encChunkPassword = Convert.ToBase64String(
                EncryptChunk(chunkPasswordRaw.GetBytes(), Convert.FromBase64String(beginRequestResponse.PublicKey)));

            Log.Debug("Preparing to send");
            var sendingLogEntries = new List<string>();
            var allChunksSent = true;
            var sentChunks = 0;

            // The BufferBlock feeds an ActionBlock that posts up to myConcurrentTransfers chunks
            // at once. Results are gathered into shared locals that the waiting loop below reads.
            var block = new BufferBlock<ChunkQueueItem>();
            var transferBlock = new ActionBlock<ChunkQueueItem>( 
                async data =>
                {
                    var sendChunkResult = await SendChunk(fileHash, data.Id, totalChunks, data.ChunkData ,encChunkPassword);
                    // Several chunk tasks finish at once, so the shared list is locked. Each
                    // chunk's lines are added together and stay adjacent.
                    lock (sendingLogEntries)
                    {
                        sendingLogEntries.AddRange(sendChunkResult.Item2);
                    }
                    // Any failing chunk flips this to false and nothing sets it back. A single
                    // failure is therefore enough to abort after the wait.
                    if (!sendChunkResult.Item1) allChunksSent = false;
                    // Counted for success and failure alike, so the wait below ends once every
                    // chunk has been attempted.
                    Interlocked.Increment(ref sentChunks);
                },
                new ExecutionDataflowBlockOptions
                    {MaxDegreeOfParallelism = myConcurrentTransfers});

            block.LinkTo(transferBlock);
            
            // With an empty payload no chunk is read. The wait loop then exits after one pause and
            // end transfer still runs.
            if (totalChunks > 0)
            {
                ////
                //// Begin Reading File And Transferring Chunks
                ////
                await using var memoryStream = new MemoryStream(payload.GetBytes());

                // Make sure we're not trying to read more bytes than the file is long
                var chunkSize = fileSize < _chunkSize ? fileSize : _chunkSize;

                // Its size is the smaller of the file size and the chunk size, so a 100-byte
                // payload with 4096-byte chunks reads into a 100-byte buffer.
                var buffer = new byte[chunkSize];

                // Prepare for reading
                memoryStream.Seek(0, SeekOrigin.Begin);

                // Read the first chunk
                long bytesReadCount = memoryStream.Read(buffer, 0, chunkSize);

                // default chunk number to 0
                var chunkNumber = 0;
                long totalBytesRead = 0;

                // Trace for 10,000 bytes and 4096-byte chunks: chunk 0 reads 4096 and leaves 5904.
                // Chunk 1 reads 4096 and leaves 1808, so the buffer is shrunk to 1808. Chunk 2
                // reads 1808 and leaves 0, which ends the loop. Chunk ids run 0 to 2.
                while (bytesReadCount > 0)
                {
                    // Holds back reading while the action block already has that many chunks
                    // queued and not yet started. This bounds how many encrypted chunks pile up in
                    // memory. Thread.Sleep blocks the calling thread while it waits.
                    while (transferBlock.InputCount >= myConcurrentTransfers)
                    {
                        Thread.Sleep(500);
                    }

                    // The whole buffer is encoded. This is correct only because the buffer is
                    // resized so that each read fills it exactly.
                    var chunkToEncrypt = Convert.ToBase64String(buffer);
                    Log.Debug("Reading Chunk {0}/{1}", chunkNumber, totalChunks);

                    Log.Debug("Encrypting Chunk {0}/{1}", chunkNumber, totalChunks);
                    // Encryption finishes before the post, so the next read can overwrite the
                    // buffer without changing a queued chunk.
                    var encryptedChunk = _encryptionService.Encrypt(chunkToEncrypt, new[] {chunkPasswordRaw}, "");

                    Log.Debug("Adding Chunk To Queue {0}/{1}",chunkNumber, totalChunks);
                    block.Post(new ChunkQueueItem()
                    {
                        Id = chunkNumber, ChunkData = encryptedChunk
                    });
                    
                    // increment chunkNumber
                    chunkNumber++;

                    // Increment bytes read for loop count increment
                    totalBytesRead += bytesReadCount;

                    // bytes to be transferred
                    var bytesLeft = fileSize - totalBytesRead;

                    // check if this is the end of the file
                    if (bytesLeft == 0)
                    {
                        Log.Debug("No more bytes to process - End Of File");
                        break;
                    }

                    // is the next chunk a smaller sized chunk then the buffer?
                    if (bytesLeft < chunkSize)
                    {
                        // Replaces the buffer with one exactly bytesLeft long, so the last chunk
                        // carries no stale bytes from the previous read.
                        Log.Debug("Next byte is the last byte to process");
                        // make sure the buffer is sized appropriately
                        buffer = new byte[bytesLeft];

                        // read the remaining bytes from the remaining bytes in the filestream into the buffer
                        bytesReadCount =
                            memoryStream.Read(buffer, 0, Convert.ToInt32(bytesLeft));
                    }
                    else
                    {
                        Log.Debug("Reading next byte");
                        bytesReadCount =
                            memoryStream.Read(buffer, 0, chunkSize);
                    }
                }
            }

            // Wait for all chunks to be sent
            Log.Debug("Waiting For Chunks To Finish Transferring");
            // Polls every 500 ms until the completion counter reaches totalChunks. It sleeps at
            // least once even when no chunks were sent.
            do
            {
                Thread.Sleep(500);
            } while (Volatile.Read(ref sentChunks) < totalChunks);

            Log.Debug("Requesting Garbage Collection");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            
            // Log the sending log entries
            foreach (var logEntry in sendingLogEntries)
            {
                Log.Debug(logEntry);
            }

            // Checked only after every chunk has finished, so a failed transfer never reaches the
            // file-name and end-transfer steps.
            if (!allChunksSent)
            {
                throw new Exception("Failed to transfer file");
            }
            Log.Debug("Encrypting File Name");
            // Encrypt the file name with its own one-time password so that it's obfuscated from the sending
            // node once end transfer is called

            var fileNamePasswordRaw = StringExtensions.GeneratePassword(64);
            // A second one-time password, wrapped with the same receiver certificate, keeps the
            // file name independent of the chunk password.
            var encFileNamePassword = Convert.ToBase64String(EncryptChunk(fileNamePasswordRaw.GetBytes(),
                Convert.FromBase64String(beginRequestResponse.PublicKey)));
            var encFileName = _encryptionService.Encrypt(fileName, new[] {fileNamePasswordRaw}, "");
            // Returns false, rather than throwing, if end transfer fails or its body is not
            // "true".
            return await EndTransfer(encFileName, encFileNamePassword, fileHash, senderIdentifer);
        }

        /// <summary>
        /// Returns the reassembled content, or null on any failure. The remote is told the outcome
        /// either way, through ReceiveEndTransfer with the caller's fileHash. Chunk requests
        /// instead use the hash the remote returned from the start-download call.
        /// </summary>
        public async Task<string> Receive(string fileName, string fileHash)
        {
            // Null when the call threw, including when the body deserialized to null and setting
            // Certificate failed.
            var fileDetails = await LiteStartDownload(fileName);
            
            string recievedData = null;
            string errorMessage = null;
            try
            {
                var parts = new List<byte[]>();
                var chunksReceived = 0;

                // This check sits inside the try, so a rejected start is recorded as an error
                // message and still reported to the remote below.
                if (fileDetails == null)
                {
                    Log.Warning("Remote endpoint {0} rejected connection. Unable to receive data.", ProfileIdentifier);
                    throw new Exception("Remove endpoint rejected connection");
                }
                
                // The bound is inclusive, so Chunks + 1 requests are made. For example, Chunks = 2
                // fetches indices 0, 1 and 2.
                for (var i = 0; i <= fileDetails.Chunks; i++)
                {
                    // LiteDownloadChunk returns null on failure. Reading Password from it then
                    // throws, and the catch below turns that into the reported error.
                    var chunkResponse =
                        await LiteDownloadChunk(fileDetails.Hash, i,_myEndpointId);
                    Log.Debug("Decrypt chunk > {0} < and store", i);
        
                    // The per-chunk password was wrapped for the one-time certificate created in
                    // LiteStartDownload, so only that certificate's private key can unwrap it.
                    var password = DecryptChunk(chunkResponse.Password, fileDetails.Certificate);
                    
                    // Mirrors Send: the decrypted text is the Base64 of the raw chunk bytes and is
                    // decoded back here.
                    var data = Convert.FromBase64String(_encryptionService.Decrypt(chunkResponse.Chunk,new []{password}));
        
                    parts.Add(data);
        
                    chunksReceived++;
                }
        
                // Parts are joined in request order, which is chunk index order because the loop
                // awaits each chunk in turn.
                var fileContentBytes = parts.SelectMany(byteArr => byteArr).ToArray();
        
                // Base 64 encode returns a string that can be decoded into our original data
                recievedData = fileContentBytes.Base64Encode();
            }
            catch (Exception e)
            {
                Log.Error(e,"Error receiving data");
                errorMessage = e.Message;
            }
            
            // Success means no exception occurred anywhere in the try block. The error text is
            // only sent on failure.
            var transferWasSuccess = errorMessage == null;
            await ReceiveEndTransfer(fileHash, transferWasSuccess, errorMessage);
            
            return recievedData;
        }
        
        /// <summary>
        /// Opens a transfer and returns the receiver's reply, which holds its certificate, its
        /// concurrency limit and any Error. Returns null on any exception.
        /// </summary>
        private async Task<BeginRequestModel> BeginRequest(string senderIdentifer, int fileSize, int totalChunks, string fileHash)
        {
            Log.Debug($"Beginning request to {_restClient.BaseUrl}");
            try
            {
                var request = new RestRequest("/BeginTransfer/", Method.POST);
                // AddParameter on a POST sends these as form fields, unlike the JSON bodies used
                // by the chunk and lite calls.
                request.AddParameter("sender", senderIdentifer);
                request.AddParameter("fileSize", fileSize);
                request.AddParameter("totalChunks", totalChunks);
                request.AddParameter("fileHash", fileHash);
                request.AddParameter("transferType", "broker");
                request.AddParameter("fileType", Constants.DefaultFileExtension);

                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                // Retries only the status codes chosen in GetRetryPolicy. Other failures come back
                // at once as the response.
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));

                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                // A failed status is only logged. The body is still deserialized so that an Error
                // field from the remote can reach Send.
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Warning("Error in BeginTransfer API Call - {0}", response.ErrorMessage);
                }
                else if (!response.IsSuccessful)
                {
                    Log.Warning("Error in BeginTransfer API Call");
                }
                
                // Invalid JSON throws and is caught, giving null. An empty body deserializes to
                // null, which Send treats as an unreachable endpoint.
                return JsonConvert.DeserializeObject<BeginRequestModel>(response.Content);
            }
            catch (Exception e)
            {
                Log.Error(e,"Error starting transfer");
                return null;
            }
        }

        /// <summary>
        /// Finalizes a sent transfer with the encrypted file name and its wrapped password. Returns
        /// true only if the body parses as true. Any failed status is thrown and caught here, so
        /// callers always get a bool.
        /// </summary>
        public async Task<bool> EndTransfer(string fileName, string fileNamePassword, string fileHash, string senderId)
        {
            Log.Debug($"Ending transfer to {_restClient.BaseUrl}");
            try
            {
                var request = new RestRequest("/EndTransfer/", Method.POST);
                request.AddParameter("fileName", fileName);
                request.AddParameter("fileNamePassword", fileNamePassword);
                // The hash is upper-cased here only, while BeginTransfer and the chunk posts send
                // it as given.
                request.AddParameter("fileHash", fileHash.ToUpper());
                request.AddParameter("senderId", senderId);
                request.AddParameter("isLiteAccount",true);
                
                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);

                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    throw new Exception($"Error in EndTransfer API Call - {response.ErrorMessage}");
                }
                else if (!response.IsSuccessful)
                {
                    throw new Exception("Error in EndTransfer API Call (no error body returned)");
                }
                                
                // bool.TryParse accepts "true" or "True" and any casing. Anything else, including
                // an empty body, leaves returnStatus false.
                bool.TryParse(response.Content, out var returnStatus);
                
                return returnStatus;
            }
            catch (Exception e)
            {
                Log.Error(e,"Error Ending Transfer");
                return false;
            }

        }

        /// <summary>
        /// Despite the name, the shown callers use this only to wrap the short one-time passwords.
        /// publicKey holds encoded certificate bytes, and its RSA key encrypts with OAEP SHA-256.
        /// One block holds at most 190 bytes under a 2048-bit key, so payload chunks go through the
        /// symmetric encryption service instead.
        /// </summary>
        private byte[] EncryptChunk(byte[] chunk, byte[] publicKey)
        {
            using (var rsa = new X509Certificate2(publicKey).GetRSAPublicKey())
            {
                return rsa.Encrypt(chunk, RSAEncryptionPadding.OaepSHA256);
            }
        }

        /// <summary>
        /// The inverse of EncryptChunk. It takes Base64 ciphertext, decrypts it with the
        /// certificate's RSA private key (OAEP SHA-256) and reads the result as UTF-8.
        /// GetRSAPrivateKey returns null for a certificate without a private key, so such a
        /// certificate fails here.
        /// </summary>
        public static string DecryptChunk(string chunk, X509Certificate2 certificate)
        {
            using var privateKey = certificate.GetRSAPrivateKey();
            var chunkToDecrypt = privateKey.Decrypt(Convert.FromBase64String(chunk), RSAEncryptionPadding.OaepSHA256);
            return Encoding.UTF8.GetString(chunkToDecrypt);
        } 
        
        /// <summary>
        /// Runs inside the ActionBlock. It returns the chunk's success plus log lines, which Send
        /// writes out only after all chunks finish.
        /// </summary>
        private async Task<Tuple<bool, List<string>>> SendChunk(string fileHash, long chunkNumber, long totalChunks,
            string chunk,
            string passPhrase)
        {
            var currentPartAttempt = false;
            var output = new List<string>();

            // The first line uses the 0-based id and the result lines use id + 1. For chunk 0 of 3
            // this gives "Transferring chunk 0 of 3." and then "Chunk 1 of 3 sent successfully."
            output.Add($"Transferring chunk {chunkNumber} of {totalChunks}.");

            var success = await SendChunkWithRetry(fileHash, chunk, passPhrase, Convert.ToInt32(chunkNumber));

            if (!success)
            {
                output.Add($"Chunk {chunkNumber + 1} of {totalChunks} failed to send.");
                currentPartAttempt = false;
            }
            else
            {
                output.Add($"Chunk {chunkNumber + 1} of {totalChunks} sent successfully.");
                currentPartAttempt = true;
            }

            return Tuple.Create(currentPartAttempt, output);
        }
        
        /// <summary>
        /// Makes up to 3 PostChunk calls, each with up to 5 Polly retries inside. One chunk can
        /// therefore cost up to 18 HTTP requests before it is counted as failed.
        /// </summary>
        private async Task<bool> SendChunkWithRetry(string fileHash, string chunk, string passPhrase, int partNumber = 0)
        {
            var retryAttempts = 3;
            var attempts = 0;
            do
            {
                var success = await PostChunk(fileHash, chunk, passPhrase, partNumber);

                if (success)
                {
                    return true;
                }

                // Waits 5 s after every failed attempt, the last one too, and blocks the dataflow
                // worker thread while doing so.
                Thread.Sleep(5000);
                attempts++;
            } while (attempts < retryAttempts);

            return false;
        }
        
        /// <summary>
        /// Posts one encrypted chunk together with the wrapped password. Only a body that parses as
        /// true counts as success. A failed status is logged, and the false from the unparsed body
        /// makes the caller retry.
        /// </summary>
        private async Task<bool> PostChunk(string fileHash, string chunk, string passPhrase, int partNumber = 0)
        {
            Log.Debug($"Sending chunk to {_restClient.BaseUrl}");
            var request = new RestRequest("/ReceiveChunk/", Method.POST);

            request.AddHeader("Accept", "application/json");
            // The anonymous type's property names become the JSON field names the remote reads:
            // fileHash, chunk, partNumber and passPhrase.
            var body = new
            {
                fileHash,
                chunk,
                partNumber,
                passPhrase
            };
            request.AddJsonBody(body);
            
            foreach (var (key, value) in _authHeaders)
            {
                request.AddHeader(key,value);
            }
            
            var policy = GetRetryPolicy();
            var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
            Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
            if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
            {
                Log.Warning("Error in ReceiveChunk API Call - {0}", response.ErrorMessage);
            }
            else if (!response.IsSuccessful)
            {
                Log.Warning("Error in ReceiveChunk API Call");
            }
            bool.TryParse(response.Content, out var output);
            
            return output;
        }

        /// <summary>
        /// Asks the remote whether the named file can be recalled by this endpoint. Returns its
        /// details, or null on any failure or error status.
        /// </summary>
        public async Task<FileDetails> IsFileAvailableForRecall(string filename)
        {
            Log.Debug("Checking if file {0} is available from {1}", filename, _restClient.BaseUrl);
            
            try
            {
                var request = new RestRequest("/IsFileAvailableForRecall/", Method.GET);
                request.AddQueryParameter("requestorProfileIdentifier", _myEndpointId);
                request.AddQueryParameter("fileName", filename);
                
                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    throw new Exception($"Error in IsFileAvailableForRecall API Call - {response.ErrorMessage}");
                }
                else if (!response.IsSuccessful)
                {
                    throw new Exception("Error in IsFileAvailableForRecall API Call");
                }

                return JsonConvert.DeserializeObject<FileDetails>(response.Content);

            }
            catch (Exception e)
            {
                Log.Error(e,"Error Requesting File Listing");
                return null;
            }
        }

        // Make a request to the remote endpoint to return the details of a file to be downloaded.
        // A one-time certificate is generated locally; its public part is sent along and its
        // private key is used to decrypt the chunk passwords
        private async Task<LiteStartDownloadResponseModel> LiteStartDownload(string fileName)
        {
            Log.Debug($"Getting pending file list from {_restClient.BaseUrl}");

            // A fresh certificate for every download. Its public part goes in the request and its
            // private key stays in memory on the returned model.
            var certificate = _certificateGenerator.GenerateOneTimeEncryptionCertificate(1);

            try
            {
                var request = new RestRequest("/LiteStartDownload/", Method.POST);

                // The certificate is exported as PEM text and then Base64-encoded as a whole
                // before sending.
                request.AddJsonBody(new LiteStartDownloadModel()
                {
                    ProfileIdentifier = _myEndpointId,
                    FileName = fileName,
                    PublicCertificate =
                        Convert.ToBase64String(_certificateGenerator.ExportToPEM(certificate).GetBytes())
                });

                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Warning("Error in LiteStartDownload API Call - {0}", response.ErrorMessage);
                }
                else if (!response.IsSuccessful)
                {
                    Log.Warning("Error in LiteStartDownload API Call");
                }

                // The certificate is attached after parsing because the remote never returns it.
                // If the body parses to null, this assignment throws and the method returns null.
                var result = JsonConvert.DeserializeObject<LiteStartDownloadResponseModel>(response.Content);
                result.Certificate = certificate;

                return result;
            }
            catch (Exception e)
            {
                Log.Error(e,"Error Starting Lite Download");
                return null;
            }
        }

        /// <summary>
        /// Fetches one chunk and its wrapped password by hash and index. Returns null on exception;
        /// on an error status it still tries to parse the body.
        /// </summary>
        private async Task<LiteReceiveChunkResponse> LiteDownloadChunk(string fileHash, int chunkNumber, string profileIdentifier)
        {
            try
            {
                var request = new RestRequest("/LiteDownloadChunk/", Method.POST);
                // The values travel as query parameters even though the method is POST.
                request.AddQueryParameter("fileHash", fileHash);
                request.AddQueryParameter("chunkNumber", chunkNumber.ToString());
                request.AddQueryParameter("profileIdentifier", profileIdentifier);
                
                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Warning("Error in LiteDownloadChunk API Call - {0}", response.ErrorMessage);
                }
                else if (!response.IsSuccessful)
                {
                    Log.Warning("Error in LiteDownloadChunk API Call");
                }

                return JsonConvert.DeserializeObject<LiteReceiveChunkResponse>(response.Content);

            }
            catch (Exception e)
            {
                Log.Error(e,"Error Downloading Chunk");
                return null;
            }
        }
        
        /// <summary>
        /// Communicates to the remote endpoint that receiving the transferred file was successful or not. 
        /// </summary>
        /// <param name="fileHash"></param>
        /// <param name="wasSuccess"></param>
        /// <param name="errorMessage"></param>
        private async Task ReceiveEndTransfer(string fileHash, bool wasSuccess, string errorMessage = null)
        {
            // Never throws. Failures are only logged, so reporting cannot change what Receive
            // returns.
            Log.Debug($"Ending transfer from {_restClient.BaseUrl}");
            try
            {
                var request = new RestRequest("/LiteEndTransfer/", Method.POST);
                request.AddJsonBody(new LiteEndTransferModel()
                {
                    ProfileIdentifier = _myEndpointId,
                    FileHash = fileHash,
                    WasSuccess = wasSuccess,
                    ErrorMessage = errorMessage
                });

                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Warning("Error in LiteEndTransfer API Call - {0}", response.ErrorMessage);
                    return;
                }
                else if (!response.IsSuccessful)
                {
                    Log.Warning("Error in LiteEndTransfer API Call");
                }

            }
            catch (Exception e)
            {
                Log.Error(e,"Error Ending Lite Download");
            }
        }

        /// <summary>
        /// Asks the remote to delete the named file on behalf of this endpoint. The result is the
        /// HTTP success flag alone; the body is not inspected. Returns false on exception.
        /// </summary>
        public async Task<bool> Remove(string fileName)
        {
            Log.Debug("Remove from {0}", _restClient.BaseUrl);
            
            try
            {
                var request = new RestRequest("/BrokerDeleteFile/", Method.POST);
                request.AddJsonBody(new DeleteFileRequestModel()
                {
                    FileName = fileName,
                    ProfileIdentifier = _myEndpointId
                });
                
                foreach (var (key, value) in _authHeaders)
                {
                    request.AddHeader(key,value);
                }
                
                var policy = GetRetryPolicy();
                var response = await policy.ExecuteAsync(async () => await _restClient.ExecuteAsync(request));
                Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                // A failed status is logged twice: once as a warning naming the profile, then at
                // information level with any error text.
                if (!response.IsSuccessful)
                {
                    Log.Warning("Remove request to > {0} < failed", ProfileIdentifier);
                }
                if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Information("Error in BrokerDeleteFile API Call - {0}", response.ErrorMessage);
                }
                else if (!response.IsSuccessful)
                {
                    Log.Information("Error in BrokerDeleteFile API Call");
                }
                return response.IsSuccessful;
            }
            catch (Exception e)
            {
                Log.Error(e,"Error Removing file {0}, from endpoint {1}", fileName, _restClient.BaseUrl);
                return false;
            }
        }
        
        /// <summary>
        /// Polly Retry - If we receive no response, a 429 or a 502 retry the operation
        /// </summary>
        private AsyncRetryPolicy<IRestResponse> GetRetryPolicy()
        {
            // A status of 0 is how RestSharp reports a request that got no HTTP response at all.
            var retryStatusCodes = new[]
            {
                0, // No response received, possible timeout
                (int)HttpStatusCode.TooManyRequests,
                (int)HttpStatusCode.BadGateway
            };
            
            // Five retries, waiting retryCount × 2000 ms: 2, 4, 6, 8 and 10 s, or 30 s of waiting
            // in total. If every attempt still matches, the last response is returned rather than
            // an exception thrown. A new policy is built for every call.
            return Policy
                .HandleResult<IRestResponse>(p => retryStatusCodes.Contains((int) p.StatusCode))
                .WaitAndRetryAsync(
                    retryCount: 5,
                    sleepDurationProvider: retryCount => TimeSpan.FromMilliseconds(retryCount *2000), // 2 second backoff
                    onRetry: (result, timeSpan, retryCount, context) =>
                    {
                        // Runs before each wait, so the log shows the status that triggered the
                        // retry and how long the client will pause.
                        Log.Warning($"Request failed with {result.Result.StatusCode}. Waiting {timeSpan} before next retry. Retry attempt {retryCount}");
                    });
        }

        /// <summary>
        /// Checks to see if the remote system is online. This method also will update the EndpointIsOnline flag
        /// to be used by other operations where we do not need the request for an up-to-date online status
        /// </summary>
        private async Task<bool> UpdateIsOnlineStatus()
        {
            // Six attempts made directly, with no Polly policy. A 2 s delay follows every failure,
            // the last one too, so an offline endpoint takes 12 s plus request time to report
            // false.
            var attemptsRemaining = 6;
            do
            {
                attemptsRemaining--;
                try
                {
                    var request = new RestRequest("/HealthCheck/", Method.GET);

                    foreach (var (key, value) in _authHeaders)
                    {
                        request.AddHeader(key,value);
                    }

                    var response = await _restClient.ExecuteAsync(request);                
                    Log.Debug("Received Response from {0} HTTP/{1}: {2}", ProfileIdentifier, response.StatusCode.ToString(), response.Content);
                    if (!response.IsSuccessful && !string.IsNullOrEmpty(response.ErrorMessage))
                    {
                        Log.Warning("Error in HealthCheck API Call - {0}", response.ErrorMessage);
                    }
                    else if (!response.IsSuccessful)
                    {
                        Log.Warning("Error in HealthCheck API Call");
                    }

                    // Only 200 and 204 count as online. Any other status, including other 2xx
                    // codes, leads to another attempt.
                    if (response.StatusCode == HttpStatusCode.NoContent ||
                        response.StatusCode == HttpStatusCode.OK)
                    {
                        EndpointIsOnline = true;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // attemptsRemaining has already been decremented, so the first failure reports
                    // 5 more tries and the sixth reports 0.
                    Log.Error(e, "Unable to check if remote endpoint {0} is online, will try {1} more time", ProfileIdentifier, attemptsRemaining);
                }

                Log.Debug("Will try checking if {0} is online in 2 seconds", ProfileIdentifier);
                await Task.Delay(2000);

            } while (attemptsRemaining > 0);

            // Reached only after all six attempts fail. The cached flag is cleared so later cached
            // checks see the endpoint as offline.
            EndpointIsOnline = false;
            return false;
        }

        // The caller of this method isn't concerned with an up-to-date request to see if the endpoint is online or not,
        // they just want to know if we think it's available whether that be a cached check
        public async Task<bool> IsEndpointOnline(bool returnFromCache = true)
        {
            // With the default true this reads the cached flag with no network call. Passing false
            // runs the full health-check loop and refreshes the cache.
            if (returnFromCache)
            {
                return this.EndpointIsOnline;
            }
            else
            {
                return await UpdateIsOnlineStatus();
            }
        }
    }
}
