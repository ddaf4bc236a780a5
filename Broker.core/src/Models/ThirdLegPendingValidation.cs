/*
 * Pairs a profile id with a file hash string.
 */
namespace Broker.core.Models
{
    public class ThirdLegPendingValidation
    {
        public string ProfileId { get; set; }

        public string FileHash { get; set; }
    }
}
