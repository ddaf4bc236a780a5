/*
 * Records when one SecureFile, identified by SecureFileId, was transferred to one Endpoint.
 */
using System;

namespace Broker.Domain.Entities
{
    public class SecureFileLocation : BaseEntity
    {
        public int SecureFileId { get; set; }
        public int EndpointId { get; set; }
        public DateTime TransferedAt { get; set; }

        public virtual Endpoint Endpoint { get; set; }
    }
}
