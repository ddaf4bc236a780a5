/*
 * Holds the record for one stored file: its identifiers and hashes, and encryption material (IV,
 * key, encrypted hash, backend id) marked [Sensitive]. It also lists the endpoints that hold
 * copies, and has fields for scheduling synchronisation and deletion.
 */
using System;
using System.Collections.Generic;
using Broker.database.Attributes;

namespace Broker.Domain.Entities
{
    public class SecureFile : BaseEntity
    {
        public string FileIdentifier { get; set; }
        public string FileHash { get; set; }
        [Sensitive]
        public string EncryptedFileHash { get; set; }
        [Sensitive]
        public string EncryptionIV { get; set; }
        public string CallingApplication { get; set; }
        /// <summary>
        /// Each SecureFileLocation row names one endpoint that received this file, and links back
        /// through its SecureFileId.
        /// </summary>
        public virtual IEnumerable<SecureFileLocation> SecureFileLocation { get; set; }
        public DateTime? DeleteAfter { get; set; }
        [Sensitive]
        public string EncryptionKey { get; set; }
        public string Group { get; set; }
        [Sensitive]
        public string BackendIdentifier { get; set; }
        public DateTime UploadedAt { get; set; }
        public DateTime LastChangedAt { get; set; }
        /// <summary>
        /// The nullable next and last attempt times, the failure counter and the stop flag together
        /// hold the state of synchronisation attempts.
        /// </summary>
        public DateTime? NextSyncAttemptAt { get; set; }
        public DateTime? LastSyncAttemptAt { get; set; }
        public int FailedSyncAttempts { get; set; }
        public bool PreventFutureSyncAttempts { get; set; }
        public bool IsFullySynchronised { get; set; }
        public DateTime? KeepHotUntil { get; set; }
        public bool ToBeDeleted { get; set; }
        public bool StoredViaDeferredSave { get; set; }

    }
}
