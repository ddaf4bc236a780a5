/*
 * Reads one stored file for a caller. Handle looks the file up, applies the calling-application
 * check, and builds the result from the file row and its location count. It then adds the payload
 * and metadata only when asked. With DecryptPayload false it returns the ciphertext as endpoints
 * hold it, which is what the sync handler sends to new endpoints.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.SecureStorage.Queries
{
    /// <summary>
    /// Null for an unknown file and for a file restricted to another calling application. The
    /// payload comes from the hot cache when it holds the file, else from an endpoint with a copy;
    /// both hold the encrypted string Base64 encoded.
    /// </summary>
    public class GetPayloadAndOrMetadataQueryHandler : IRequestHandler<GetPayloadAndOrMetadataQuery, RecalledFileDto>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IFileRetriever _fileRetriever;
        private readonly IHotCache _hotCache;
        private readonly IEncryptionService _encryptionService;

        public GetPayloadAndOrMetadataQueryHandler(IApplicationDbContext dbContext, IFileRetriever fileRetriever, IHotCache hotCache, IEncryptionService encryptionService)
        {
            _dbContext = dbContext;
            _fileRetriever = fileRetriever;
            _hotCache = hotCache;
            _encryptionService = encryptionService;
        }

        public async Task<RecalledFileDto> Handle(GetPayloadAndOrMetadataQuery request, CancellationToken cancellationToken)
        {
            var secureFile = await _dbContext.SecureFiles.FirstOrDefaultAsync(s => s.FileIdentifier.Equals(request.Id), cancellationToken);

            if (secureFile == null)
            {
                Log.Error("Unrecognised File {0}", request.Id);
                return null;
            }

            // A null or empty stored CallingApplication means any caller may read the file.
            if (!string.IsNullOrEmpty(secureFile.CallingApplication) && !secureFile.CallingApplication.Equals(request.CallApplication))
            {
                return null;
            }

            // Loaded once and used both for the Endpoints count and for the list of profiles
            // handed to the retriever.
            var secureFileLocations = _dbContext.SecureFileLocations.Where(m => m.SecureFileId == secureFile.Id).ToList();

            // CallingApplication echoes the caller's value, not the stored restriction.
            var recalledFile = new RecalledFileDto
            {
                CallingApplication = request.CallApplication,
                DeleteAfter = secureFile.DeleteAfter,
                HotCacheExpiryAt = secureFile.KeepHotUntil,
                Endpoints = secureFileLocations.Count,
                LastChangedAt = secureFile.LastChangedAt,
                UploadedAt = secureFile.UploadedAt
            };

            if (request.IncludePayload)
            {
                string data;
                // A cache hit contacts no endpoint and leaves RetrievedFromEndpoint unset.
                if (await _hotCache.IsInCache(secureFile.FileIdentifier, cancellationToken))
                {
                    data = await _hotCache.Get(secureFile.FileIdentifier, cancellationToken);
                }
                else
                {
                    // With no cache entry and no locations this throws, unlike the null returned
                    // for an unknown or restricted file.
                    if (!secureFileLocations.Any())
                    {
                        throw new Exception("No storage locations for this file");
                    }

                    // The retriever gets every profile holding a copy; RetrievedFromEndpoint
                    // records the one it reports back.
                    var payload = await _fileRetriever.Retrieve(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, cancellationToken, secureFileLocations.Select(m => m.Endpoint.ProfileIdentifier).ToList());

                    if (payload == null)
                    {
                        throw new Exception("Payload not available. Try again later.");
                    }

                    data = payload.Data;
                    recalledFile.RetrievedFromEndpoint = payload.ProfileIdentifier;
                }

                // Example: the stored Base64 text decodes to UTF-8 bytes whose string is the
                // ciphertext produced by the encryption service.
                var encryptedPayload = Encoding.UTF8.GetString(Convert.FromBase64String(data));
                // Decryption uses only the file's stored key.
                recalledFile.Payload = request.DecryptPayload ? _encryptionService.Decrypt(encryptedPayload, new[] { secureFile.EncryptionKey }) : encryptedPayload;
            }

            if (request.IncludeMetadata)
            {
                // ToDictionary throws if the file has two metadata rows with the same key.
                recalledFile.Metadata = _dbContext.SecureFileMetadata.Where(s => s.SecureFileId == secureFile.Id).ToDictionary(m => m.Key, m => m.Value);
            }

            return recalledFile;
        }
    }
}
