/*
 * Plain data holder with a temp file name, a concurrency limit, a public key, an error string and
 * a prevent-transfer flag.
 */
namespace Broker.Application.Common.Models
{
    public class BeginRequestModel
    {
        public string TempFileName { get; set; }
        public int MaxConcurrentTransfers { get; set; }
        public string PublicKey { get; set; }
        public string Error { get; set; }
        public bool PreventTransfer { get; set; }
    }
}
