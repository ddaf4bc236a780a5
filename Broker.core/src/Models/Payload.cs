/*
 * Pairs a data string with a profile identifier.
 */
namespace Broker.core.Models
{
    public class Payload
    {
        public string Data { get; set; }

        public string ProfileIdentifier { get; set; }
    }
}
