/*
 * Pairs a file hash with a profile identifier.
 */
using Broker.database.Attributes;


namespace Broker.Domain.Entities
{
    public class InflightFile : BaseEntity
    {
        public string FileHash { get; set; }
        public string ProfileId { get; set; }
    }
}
