/*
 * Reports the end of a transfer with a profile identifier, file hash, success flag and error text;
 * IsBrokerTransfer and DoNotDeleteFile are get-only and always return true.
 */
namespace Broker.Application.Common.Models
{
    public class LiteEndTransferModel
    {
        public string ProfileIdentifier { get; set; }
        public string FileHash { get; set; }
        public bool WasSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsBrokerTransfer { get => true; }
        public bool DoNotDeleteFile { get => true; }
    }
}
