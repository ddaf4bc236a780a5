/*
 * Returns a hash, chunk count, password string and an X509Certificate2 object for a started
 * download.
 */
using System.Security.Cryptography.X509Certificates;
namespace Broker.core.Models
{
    public class LiteStartDownloadResponseModel
    {

        public string Hash { get; set; }

        public int Chunks { get; set; }

        public string Password { get; set; }

        public X509Certificate2 Certificate { get; set; }
    }
}
