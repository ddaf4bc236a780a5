/*
 * Request data with a profile identifier, a file name and a public certificate string;
 * IsBrokerTransfer is get-only and always true.
 */
namespace Broker.Application.Common.Models
{
    public class LiteStartDownloadModel
    {
        public string ProfileIdentifier { get; set; }
        public string FileName { get; set; }
        public string PublicCertificate { get; set; }
        public bool IsBrokerTransfer { get => true; }
    }
}
