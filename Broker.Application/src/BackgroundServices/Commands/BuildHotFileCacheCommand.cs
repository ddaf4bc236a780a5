/*
 * Keeps the hot cache in step with the database. It collects the identifiers of secure files whose
 * KeepHotUntil is still in the future and reads the identifiers the cache holds now. It then
 * removes cached entries that are no longer wanted, and after that fetches and stores wanted files
 * that are missing. Removals have no catch, so an exception while removing ends the run before any
 * file is added. A failure while adding one file is logged, and the remaining files are still
 * processed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class BuildHotFileCacheCommand : IRequest
    {
        
    }
    
    public class BuildHotFileCacheCommandHandler: IRequestHandler<BuildHotFileCacheCommand>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IFileRetriever _fileRetriever;
        private readonly IHotCache _hotCache;

        public BuildHotFileCacheCommandHandler(IApplicationDbContext dbContext, IFileRetriever fileRetriever, IHotCache hotCache)
        {
            _dbContext = dbContext;
            _fileRetriever = fileRetriever;
            _hotCache = hotCache;
        }
        
        public async Task Handle(BuildHotFileCacheCommand request, CancellationToken cancellationToken)
        {
            // Rows with a null KeepHotUntil are excluded, and ToArray runs the query once, so both
            // set differences below work on the same snapshot.
            var requiredFiles = _dbContext.SecureFiles.Where(_ => _.KeepHotUntil != null && _.KeepHotUntil > DateTime.UtcNow).Select(_ => _.FileIdentifier).ToArray();

            var currentFiles = await _hotCache.GetCacheFileList(cancellationToken);
            
            // Remove current files that are not required
            await RemoveOldFiles(currentFiles, requiredFiles, cancellationToken);

            // Add new files
            await CacheNewFiles(currentFiles, requiredFiles, cancellationToken);
        }

        private async Task CacheNewFiles(string[] currentFiles, string[] requiredFiles, CancellationToken cancellationToken)
        { 
            // Except is a set difference that also drops duplicates: with required {a, b} and
            // current {b, c}, only a is fetched here, and c was removed earlier.
            var cachingFiles = requiredFiles.Except(currentFiles);
            foreach (var file in cachingFiles)
            {
                await AddOneFileToCache(file, cancellationToken);
            }
        }

        private async Task AddOneFileToCache(string fileIdentifier, CancellationToken cancellationToken)
        {
            try
            {
                // If no row matches, secureFile is null, the next lookup throws, and the catch
                // below logs it.
                var secureFile = _dbContext.SecureFiles.FirstOrDefault(_ => _.FileIdentifier.Equals(fileIdentifier));
                
                // These are the endpoint profile identifiers of every location holding the file,
                // and Retrieve gets them as the nodes to fetch from.
                var nodes = _dbContext.SecureFileLocations.Where(_ => _.SecureFileId.Equals(secureFile.Id)).Select(_=>_.Endpoint.ProfileIdentifier).ToList();
                
                var fileData = await _fileRetriever.Retrieve(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, cancellationToken, nodes);
                
                // Retrieve's data is already the Base64 form the cache stores.
                await _hotCache.Store(secureFile.FileIdentifier, fileData.Data, cancellationToken);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed so that the loop in CacheNewFiles moves on
                // to the next file.
                Serilog.Log.Error(e, "Unable to add file to hot cache: {0}",fileIdentifier);
            }
        }

        private async Task RemoveOldFiles(string[] currentFiles, string[] requiredFiles, CancellationToken cancellationToken)
        {
            var removalFiles = currentFiles.Except(requiredFiles);
            foreach (var file in removalFiles)
            {
                await _hotCache.Remove(file, cancellationToken);
            }
        }
    }
}
