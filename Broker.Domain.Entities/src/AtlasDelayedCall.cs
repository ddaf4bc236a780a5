/*
 * Stores a delayed call record: a creation time plus a call name and payload, both marked
 * [Sensitive].
 */
using Broker.database.Attributes;
using System;

namespace Broker.Domain.Entities
{
    public class AtlasDelayedCall : BaseEntity
    {
        public DateTime CreatedDate { get; set; }
        [Sensitive]
        public string CallName { get; set; }
        [Sensitive]
        public string CallData { get; set; }
    }
}
