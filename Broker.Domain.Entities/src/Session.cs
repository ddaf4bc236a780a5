/*
 * Records a session's IP address, identifier and calling application, along with its start time
 * and nullable completion time.
 */
using System;

namespace Broker.Domain.Entities
{
    public class Session : BaseEntity
    {
        public string IpAddress { get; set; }
        public string Identifier { get; set; }
        public string CallingApplication { get; set; }

        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
