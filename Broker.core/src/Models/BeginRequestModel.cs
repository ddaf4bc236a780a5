/*
 * Plain settable properties: temporary file name, transfer concurrency limit, public key, error
 * text, and a flag blocking transfer.
 */
namespace Broker.core.Models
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
