/*
 * Pairs a profile identifier with a file name, both plain strings.
 */
namespace Broker.core.Models
{

    public class DeleteFileRequestModel
    {
        public string ProfileIdentifier { get; set; }

        public string FileName { get; set; }
    }
}
