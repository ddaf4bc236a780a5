/*
 * Plain data shape returned after a store request; ReceivingEndpointCount is nullable, so it may
 * stay unset.
 */
namespace Broker.api.Models
{
    public class SecureStoragePostResponse
    {
        public string Identifer { get; set; }
        public int? ReceivingEndpointCount { get; set; }
        public bool Successful { get; set; }
        public string Message { get; set; }
        public bool IsDeferredSave { get; set; }
    }
}
