/*
 * Keeps encrypted payloads as text files in one directory, each named by its identifier. The
 * directory comes from HotFileDirectory, defaults to hot-files relative to the working directory,
 * and is created at construction. Store, IsInCache, Get and Remove pass every identifier through
 * ResolveHotFile. It throws CacheException for any name that would land outside the directory.
 * Read, write and delete failures are logged and rethrown as CacheException too.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Exceptions;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Broker.Application.Common.Concrete
{
    public class FileBasedHotCache : IHotCache
    {
        private readonly string? _hotFilePath;

        public FileBasedHotCache(IConfiguration configuration)
        {
            _hotFilePath = configuration.GetValue<string>("HotFileDirectory", "hot-files");
            EnsureHotFilePathExists();
        }

        private void EnsureHotFilePathExists()
        {
            if (!Directory.Exists(_hotFilePath))
            {
                Directory.CreateDirectory(_hotFilePath);
            }
        }

        /// <summary>
        /// Turns the identifier into a full path and rejects it when its path relative to the base
        /// is the base itself or climbs above it. For example, a.enc passes. An empty identifier
        /// gives "." and ../x gives ".." plus a separator, and both are rejected. A rooted
        /// identifier replaces the base in Path.Combine, so it is rejected unless it points inside
        /// the base.
        /// </summary>
        private string ResolveHotFile(string fileIdentifier)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(_hotFilePath) ? "." : _hotFilePath);
            var file = Path.GetFullPath(Path.Combine(basePath, fileIdentifier));
            var relative = Path.GetRelativePath(basePath, file);
            if (relative == "." || relative == ".." || Path.IsPathRooted(relative) ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                throw new CacheException("Invalid hot cache file identifier");
            }

            return file;
        }

        /// <summary>
        /// Creates or overwrites the file. A subdirectory named in the identifier is not created,
        /// so writing into one that does not exist ends in CacheException.
        /// </summary>
        public async Task Store(string fileIdentifier, string encryptedPayload, CancellationToken cancellationToken)
        {
            var hotFile = ResolveHotFile(fileIdentifier);
            try
            {
                await File.WriteAllTextAsync(hotFile, encryptedPayload, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to store file in hot cache {0}", fileIdentifier);
                throw new CacheException("Could not store in hot cache");
            }
        }

        public async Task<bool> IsInCache(string fileIdentifier, CancellationToken cancellationToken)
        {
            var file = ResolveHotFile(fileIdentifier);

            return await Task.FromResult(File.Exists(file));
        }

        /// <summary>
        /// Returns null when the file is absent; only a failed read becomes a CacheException.
        /// </summary>
        public async Task<string?> Get(string fileIdentifier, CancellationToken cancellationToken)
        {
            var file = ResolveHotFile(fileIdentifier);

            if (!File.Exists(file)) return null;
            
            try
            {
                return await File.ReadAllTextAsync(file, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to retrieve file from hot cache {0}", fileIdentifier);
                throw new CacheException("Unable to retrieve file from hot cache");
            }
        }

        public async Task Remove(string fileIdentifier, CancellationToken cancellationToken)
        {
            
            // Resolution runs inside Task.Run, so an invalid identifier shows up as a faulted
            // task. The token only stops the work if it is cancelled before the work starts. A
            // missing file is not treated as an error.
            await Task.Run(() =>
            {
                var file = ResolveHotFile(fileIdentifier);
                
                if (!File.Exists(file)) return;
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to remove file from hot cache {0}", fileIdentifier);
                    throw new CacheException("Unable to remove file from hot cache");
                }
            }, cancellationToken);
            
        }

        /// <summary>
        /// Lists only the names of files directly in the directory, not subdirectories. It uses the
        /// configured path as is, without ResolveHotFile.
        /// </summary>
        public async Task<string[]> GetCacheFileList(CancellationToken cancellationToken)
        {
            return await Task.FromResult(new DirectoryInfo(_hotFilePath)
                .GetFiles()
                .Select(o => o.Name)
                .ToArray());
        }
    }
}
