using Broker.api.Controllers;
using System;
using System.Collections.Generic;

namespace Broker.api.Models
{
    /// <summary>
    /// Unlike the create request, this model implements no validation, so an empty Payload is
    /// accepted at the model level.
    /// </summary>
    public class SecureStorageUpdateRequest
    {

        public string Payload { get; set; }

        /// <summary>
        /// Kept as text to match the create request.
        /// </summary>
        public string RestrictToCallingApplication { get; set; }

        /// <summary>
        /// Delete any stored json content after the defined point in time.
        /// </summary>
        public DateTime? DeleteAfter { get; set; }

        /// <summary>
        /// Metadata as key value pairs.
        /// </summary>
        public Dictionary<string,string> Metadata { get; set; }

        public string DestinationGroup { get; set; }

        /// <summary>
        /// Used to optimistically save multiple items without giving
        /// a response but acknoged the payload will succesfully
        /// reach its destinations.
        /// </summary>
        public bool UseDeferredSave { get; set; }

        /// <summary>
        /// Used to define the window where the payload will remain in the hot database.
        /// Duplicated writes will only occur within this window. 
        /// </summary>
        public DateTime? KeepHotUntil { get; set; }
    }
}
