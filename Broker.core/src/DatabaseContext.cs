/*
 * EF Core context for the broker's tables, also used as IApplicationDbContext. When the model is
 * built, reflection finds every property of a mapped entity type that carries [Sensitive] and
 * attaches a string-to-string converter. On save the converter passes values to
 * IEncryptionService.Encrypt with the configured key list; on load it passes them to Decrypt.
 * Queries and saves need no encryption code of their own.
 */
using System.Linq;
using System.Reflection;
using Broker.Application.Common.Interfaces;
using Broker.database.Attributes;
using Broker.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Configuration;

namespace Broker.database
{
    /// <summary>
    /// The broker's database. Properties marked [Sensitive] are stored encrypted with the key in
    /// Database:EncryptionKey and read back decrypted.
    /// </summary>
    public class DatabaseContext : DbContext, IApplicationDbContext
    {
        private readonly IEncryptionService _encryptionService;
        private readonly string[] _encryptionKeys;

        public DatabaseContext(DbContextOptions<DatabaseContext> options, IEncryptionService encryptionService, IConfiguration configuration)
            : base(options)
        {
            _encryptionService = encryptionService;
            // The key is read once per context instance, and a missing setting gives a one-element
            // array holding null. The converters are built only with the model, so the keys
            // captured by the first context are used for every later one. A changed key takes
            // effect only once a new model is built.
            _encryptionKeys = new[] { configuration.GetValue<string>("Database:EncryptionKey") };
        }

        public DbSet<SecureFile> SecureFiles { get; set; }
        public DbSet<SecureFileMetadata> SecureFileMetadata { get; set; }
        public DbSet<SecureFileLocation> SecureFileLocations { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<AtlasDelayedCall> AtlasDelayedCalls { get; set; }
        public DbSet<Endpoint> Endpoints { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<EndpointGroup> EndpointGroups { get; set; }
        public DbSet<InflightFile> InflightFiles { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The model is built once and cached, so the converter holds the service and keys
            // themselves, not this context.
            var encryptionService = _encryptionService;
            var keys = _encryptionKeys;
            // Values are encrypted on write with an empty third argument and decrypted on read,
            // both with the same key array.
            var sensitive = new ValueConverter<string, string>(
                value => encryptionService.Encrypt(value, keys, ""),
                value => encryptionService.Decrypt(value, keys));

            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // GetProperties returns public properties, including inherited ones, so a
                // [Sensitive] property declared on a base class is converted as well.
                foreach (var property in entityType.ClrType.GetProperties().Where(p => p.GetCustomAttribute<SensitiveAttribute>() != null))
                {
                    modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasConversion(sensitive);
                }
            }
        }
    }
}
