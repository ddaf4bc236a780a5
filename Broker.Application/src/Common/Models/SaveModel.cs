/*
 * Carries a file save: the payload with its options (calling-application restriction, delete time,
 * metadata, destination group, keep-hot time), plus fields for its encrypted form such as key, IV,
 * backend identifier, hashes, endpoint id and byte length.
 */
using System;
using System.Collections.Generic;

namespace Broker.Application.Common.Models
{
    public class SaveModel
    {
        /// <summary>
        /// Each new instance gets a fresh random GUID string here, so a caller that never sets it
        /// still has a unique identifier.
        /// </summary>
        public string FileIdentifier { get; set; } = Guid.NewGuid().ToString();
        public string Payload { get; set; }
        public string RestrictToCallingApplication { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }

        public string PayloadKey { get; set; }
        public string BackendIdentifier { get; set; }
        public string EncryptionIv { get; set; }
        public string EncryptedPayload { get; set; }
        public string FileHash { get; set; }
        public string EncryptedPayloadFileHash { get; set; }
        public string EndpointId { get; set; }
        public int PayloadByteLength { get; set; }
        public DateTime? KeepHotUntil { get; set; }
    }
}
