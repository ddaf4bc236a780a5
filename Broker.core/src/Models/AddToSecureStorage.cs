/*
 * Pairs a file identifier with a count of receiving endpoints.
 */
namespace Broker.core.Models
{
    public class AddToSecureStorage
    {
        public string FileIdentifier { get; set; }
        public int ReceivingEndpointCount { get; set; }
    }
}
