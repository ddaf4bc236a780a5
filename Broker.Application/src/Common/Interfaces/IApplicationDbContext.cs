/*
 * Handlers depend on this abstraction rather than a concrete Entity Framework context, so queries
 * and inserts go through these sets and stay pending until saved.
 */
using System.Threading;
using System.Threading.Tasks;
using Broker.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.Common.Interfaces
{
    /// <summary>
    /// Entity sets and save operation the handlers use; changes persist only through
    /// SaveChangesAsync.
    /// </summary>
    public interface IApplicationDbContext
    {
        DbSet<SecureFile> SecureFiles { get; }
        DbSet<SecureFileMetadata> SecureFileMetadata { get; }
        DbSet<SecureFileLocation> SecureFileLocations { get; }
        DbSet<Setting> Settings { get; }
        DbSet<Domain.Entities.Session> Sessions { get; }
        DbSet<AtlasDelayedCall> AtlasDelayedCalls { get; }
        DbSet<Endpoint> Endpoints { get; }
        DbSet<Group> Groups { get; }
        DbSet<EndpointGroup> EndpointGroups { get; }
        DbSet<InflightFile> InflightFiles { get; }

        /// <summary>
        /// Omitting the token passes default, which never cancels; the int result matches
        /// DbContext.SaveChangesAsync, the count of entries written.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
