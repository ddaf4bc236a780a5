/*
 * Holds a hash, an integer chunk count, a password and a certificate as an X509Certificate2 object
 * rather than a string.
 */
using System.Security.Cryptography.X509Certificates;

namespace Broker.Application.Common.Models
{
    public class LiteStartDownloadResponseModel
    {
        public string Hash { get; set; }
        public int Chunks { get; set; }
        public string Password { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
