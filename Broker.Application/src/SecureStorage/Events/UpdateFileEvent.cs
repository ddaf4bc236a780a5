/*
 * MediatR request that carries an updated file's encrypted payload, IV, hashes,
 * calling-application restriction, metadata, destination group, deferred-save flag and byte count,
 * answered with a bool. DeleteAfter and KeepHotUntil are nullable and may be left unset.
 */
namespace Broker.Application.SecureStorage.Events {
    using MediatR;
    using System;
    using System.Collections.Generic;

    public class UpdateFileEvent : IRequest<bool> {
        public string FileIdentifier { get; set; }
        public string EncryptedPayload { get; set; }
        public string EncryptionIv { get; set; }
        public string EncryptedFileHash { get; set; }
        public string FileHash { get; set; }
        public string RestrictToCallingApplication { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }
        public bool UseDeferredSave { get; set; }
        public DateTime? KeepHotUntil { get; set; }
        public int PayloadBytes { get; set; }
    }
}
