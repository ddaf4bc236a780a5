using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Broker.api.Models
{
    /// <summary>
    /// Payload is the only field checked here; every other property may be left null or empty.
    /// </summary>
    public class SecureStorageCreateRequest : IValidatableObject
    {
        /// <summary>
        /// Payload to store
        /// </summary>
        /// <example>{"Hello":"World"}</example>
        public string Payload { get; set; }

        /// <summary>
        /// Plain text here, whereas the response model exposes the matching flag as a bool.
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

        /// <summary>
        /// Optional; left null when no destination group is named.
        /// </summary>
        public string DestinationGroup { get; set; }

        /// <summary>
        /// Used to optimistically save multiple items without giving
        /// a response but acknoged the payload will succesfully
        /// reach its destinations.
        /// </summary>
        [DefaultValue(false)]
        public bool UseDeferredSave { get; set; }

        /// <summary>
        /// Used to define the window where the payload will remain in the hot database.
        /// Duplicated writes will only occur within this window. 
        /// </summary>
        public DateTime? KeepHotUntil { get; set; }

        /// <summary>
        /// Empty and null payloads fail the same way, with one validation result and no member
        /// names attached.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (string.IsNullOrEmpty(Payload))
            {
                yield return new ValidationResult("Require payload to be populated");
            }
        }
    }
}
