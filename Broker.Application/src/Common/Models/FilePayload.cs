/*
 * Pairs a string data payload with a profile identifier.
 */
namespace Broker.Application.Common.Models
{
    public class FilePayload
    {
        public string Data { get; set; }
        public string ProfileIdentifier { get; set; }
    }
}
