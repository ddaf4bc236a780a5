/*
 * Carries a request to store a payload, with optional metadata, expiry time, destination group and
 * calling-application restriction; validation rejects only a missing payload, while every other
 * property may be left unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Broker.api.Models
{
    public class SecureStorageRequest : IValidatableObject
    {
        public string Payload { get; set; }
        public string RestrictToCallingApplication { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // A null or empty payload yields one error; whitespace alone still passes.
            if (string.IsNullOrEmpty(Payload))
            {
                yield return new ValidationResult("Require payload to be populated");
            }
        }
    }
}
