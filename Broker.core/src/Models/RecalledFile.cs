/*
 * Carries a recalled payload with its source endpoint, calling application, metadata map, upload
 * and change times, an optional deletion time, an endpoint count and error text.
 */
using System;
using System.Collections.Generic;

namespace Broker.core.Models
{
    public class RecalledFile
    {
        public string Payload { get; set; }
        public string RetrievedFromEndpoint { get; set; }
        public string CallingApplication { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public DateTime UploadedAt { get; set; }
        public DateTime LastChangedAt { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public int Endpoints { get; set; }
        public string Error { get; set; }
    }
}
