/*
 * Pairs an endpoint's profile identifier with a remote file name.
 */
namespace Broker.Application.Common.Models
{
    public class ReceivingEndpoint
    {
        public string ProfileIdentifier { get; set; }
        public string RemoteFileName { get; set; }
    }
}
