/*
 * Holds a profile identifier and a file name for a delete request.
 */
namespace Broker.Application.Common.Models
{
    public class DeleteFileRequestModel
    {
        public string ProfileIdentifier { get; set; }
        public string FileName { get; set; }
    }
}
