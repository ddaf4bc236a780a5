/*
 * Carries a file identifier, an optional receiving endpoint count and a deferred-save flag.
 */
namespace Broker.Application.Common.Models
{
    public class AddToSecureStorage
    {
        public string FileIdentifier { get; set; }
        public int? ReceivingEndpointCount { get; set; }
        public bool IsDeferredSave { get; set; }
    }
}
