/*
 * Requests a download by profile, file name and public certificate string; the broker-transfer
 * flag is read-only and always true.
 */
using System.Security.Cryptography.X509Certificates;

namespace Broker.core.Models
{
    public class LiteStartDownloadModel
    {
        public string ProfileIdentifier { get; set; }
        public string FileName { get; set; }
        public string PublicCertificate { get; set; }
        public bool IsBrokerTransfer { get => true; }
    }
}
