/*
 * Pairs a profile identifier with a remote file name string.
 */
namespace Broker.core.Models
{
    public class ReceivingEndpoint
    {
        public string ProfileIdentifier { get; set; }
        public string RemoteFileName { get; set; }
    }
}
