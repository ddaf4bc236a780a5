/*
 * One key/value metadata entry for a SecureFile, where only the Value is marked [Sensitive].
 */
using Broker.database.Attributes;


namespace Broker.Domain.Entities
{
    public class SecureFileMetadata : BaseEntity
    {
        public int SecureFileId { get; set; }
        public string Key { get; set; }
        [Sensitive]
        public string Value { get; set; }
    }
}
