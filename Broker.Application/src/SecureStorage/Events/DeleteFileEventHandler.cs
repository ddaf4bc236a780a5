/*
 * Deletes a file's copies and then, outside an update, its record. Handle finds the file, asks the
 * remover to delete from every stored location, and drops the location rows only for endpoints the
 * remover reports back. The remaining count then decides the outcome: an update returns it as is,
 * a delete marks the file ToBeDeleted while copies remain, and otherwise removes metadata, the
 * file row and the hot cache entry.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.SecureStorage.Events
{
    /// <summary>
    /// Removes a file's copies from its endpoints and returns how many copies remain. Unless it is
    /// part of an update, the file record goes when none remain, else it is left ToBeDeleted.
    /// </summary>
    public class DeleteFileEventHandler : IRequestHandler<DeleteFileEvent, int>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IFileRemover _fileRemover;
        private readonly IHotCache _hotCache;

        public DeleteFileEventHandler(IApplicationDbContext dbContext, IFileRemover fileRemover, IHotCache hotCache)
        {
            _dbContext = dbContext;
            _fileRemover = fileRemover;
            _hotCache = hotCache;
        }

        public async Task<int> Handle(DeleteFileEvent notification, CancellationToken cancellationToken)
        {
            // An unknown identifier throws rather than returning 0, so callers can tell a missing
            // file from a fully deleted one.
            var secureFile = await _dbContext.SecureFiles.FirstOrDefaultAsync(s => s.FileIdentifier.Equals(notification.Identifier), cancellationToken);

            if (secureFile == null)
            {
                throw new Exception("File not found");
            }

            var storedLocations = _dbContext.SecureFileLocations.Where(s => s.SecureFileId == secureFile.Id).ToList();
            var remainingLocations = storedLocations.Count;

            if (storedLocations.Any())
            {
                // The remover returns the identifiers it removed from; those are matched below
                // case-insensitively.
                var removedFromEndpoints = await _fileRemover.Remove(secureFile.BackendIdentifier, secureFile.EncryptedFileHash, storedLocations.Select(s => s.Endpoint.ProfileIdentifier), cancellationToken);

                foreach (var storedLocation in storedLocations.Where(s => removedFromEndpoints.Contains(s.Endpoint.ProfileIdentifier, StringComparer.OrdinalIgnoreCase)))
                {
                    _dbContext.SecureFileLocations.Remove(storedLocation);
                    // Example: three stored locations and two confirmed removals leave
                    // remainingLocations at 1.
                    remainingLocations--;
                }

                // LastChangedAt is touched only when the file had locations to remove from.
                secureFile.LastChangedAt = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync(cancellationToken);
            }

            // The update path leaves the file row, its metadata, ToBeDeleted and the hot cache
            // untouched.
            if (notification.IsUpdate)
            {
                return remainingLocations;
            }

            if (remainingLocations > 0)
            {
                Log.Information("File {0} remains in {1} locations and will be retried", secureFile.FileIdentifier, remainingLocations);
                // The row stays with ToBeDeleted set, so another delete call can try the remaining
                // copies.
                secureFile.ToBeDeleted = true;
                await _dbContext.SaveChangesAsync(cancellationToken);
                return remainingLocations;
            }

            // Metadata goes before the file row so no metadata row points at a missing file.
            _dbContext.SecureFileMetadata.RemoveRange(_dbContext.SecureFileMetadata.Where(s => s.SecureFileId == secureFile.Id));
            _dbContext.SecureFiles.Remove(secureFile);
            await _dbContext.SaveChangesAsync(cancellationToken);
            // The cache entry is removed only after the row deletion is saved; a file that still
            // has copies keeps its entry.
            await _hotCache.Remove(secureFile.FileIdentifier, cancellationToken);

            return 0;
        }
    }
}
