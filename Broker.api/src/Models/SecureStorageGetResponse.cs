/*
 * Plain data shape returned when a stored item is read, with no logic of its own; Metadata is
 * typed as object, so any value fits.
 */
using System;

namespace Broker.api.Models
{
    public class SecureStorageGetResponse
    {
        public string Identifier { get; set; }
        public string CallingApplication { get; set; }
        public object Metadata { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Payload { get; set; }
        public bool RestrictToCallingApllication { get; set; }
        public DateTime DeleteAfter { get; set; }
        public int RedundancyCount { get; set; }
    }
}
