using Broker.Application.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Broker.Application.Common.Factories.Params
{
    /// <summary>
    /// Parameters for default <see cref="NimbusClient" /> implementation.
    /// </summary>
    public class NimbusClientParams
    {
        /// <summary>
        /// Identifies the VPN client profile, generally a UUID.
        /// </summary>
        public string ProfileIdentifier { get; set; }
        /// <summary>
        /// Contains a list of Machine (computer) groups that the client should be authorized to access.Used in Client Access group membership filtering in Client settings.
        /// </summary>
        public List<string> Groups { get; set; }
        /// <summary>
        /// Used as Internal Domain setting when creating client profile. Is generally the private domains list as comma-separated string, or empty if no private network or domains.
        /// </summary>
        public string PrivateNetworkDomain { get; set; }
        /// <summary>
        /// Credentials sent along for token authentication.
        /// </summary>
        public string TokenClientId { get; set; }
        public string TokenSecret { get; set; }
        /// <summary>
        /// File transmission chunk size in bytes.
        /// </summary>
        public int ChunkSize { get; set; }
        /// <summary>
        /// Concurrent transfers count.
        /// </summary>
        public int ConcurrentTransfers { get; set; }
        /// <summary>
        /// Services the client depends on, passed in with its settings.
        /// </summary>
        public IEncryptionService EncryptionService { get; set; }
        public ICertificateGenerator CertificateGenerator { get; set; }
        public ISettingRepository Settings { get; set; }
        /// <summary>
        /// Whether or not the client is currently online, connected and ready to accept requests.
        /// </summary>
        public bool IsOnline { get; set; }
        /// <summary>
        /// Contains hardware latency = time between requests(read/write) and successful response.
        /// </summary>
        public decimal ReadLatency { get; set; }
        /// <summary>
        /// Contains hardware latency = time between requests(read/write) and successful response.
        /// </summary>
        public decimal WriteLatency { get; set; }
        /// <summary>
        /// Last read protocol timestamp in UTC, e.g. 2020-10-01T09:00:00Z.
        /// </summary>
        public DateTime? LastRead { get; set; }
        /// <summary>
        /// Last write protocol timestamp in UTC, e.g. 2020-10-01T09:00:00Z.
        /// </summary>
        public DateTime? LastWrite { get; set; }
        /// <summary>
        /// Network request TIMEOUT.
        /// </summary>
        public int TimeoutSec { get; set; }
    }
}
