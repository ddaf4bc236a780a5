/*
 * Plain data holder with one settable ProfileIdentifier string and no behaviour.
 */
namespace Broker.core.Models
{
    public class ColdStorageEndpoint
    {
        public string ProfileIdentifier { get; set; }
    }
}
