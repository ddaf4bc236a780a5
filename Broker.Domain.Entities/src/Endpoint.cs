/*
 * Describes an endpoint by its profile identifier, with online state, optional subscription and
 * last read and write times, read and write latencies, and its group memberships held through
 * EndpointGroup join rows.
 */
using System;
using System.Collections.Generic;

namespace Broker.Domain.Entities
{
    public class Endpoint : BaseEntity
    {
        public string ProfileIdentifier { get; set; }
        public DateTime? SubscribedAtUtc { get; set; }
        public bool IsOnline { get; set; }
        public DateTime? LastWrite { get; set; }
        public DateTime? LastRead { get; set; }
        public virtual IEnumerable<EndpointGroup> EndpointGroup { get; set; }
        public decimal ReadLatency { get; set; }
        public decimal WriteLatency { get; set; }

    }
}
