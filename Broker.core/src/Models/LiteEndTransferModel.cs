/*
 * Carries a profile, file hash, success flag and error message for an ended transfer.
 */
namespace Broker.core.Models
{
    public class LiteEndTransferModel
    {
        public string ProfileIdentifier { get; set; }
        public string FileHash { get; set; }
        public bool WasSuccess { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Read-only and fixed at true, as is DoNotDeleteFile.
        /// </summary>
        public bool IsBrokerTransfer { get => true; }
        

        public bool DoNotDeleteFile { get => true; }

    }
}
