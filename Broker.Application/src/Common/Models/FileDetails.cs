/*
 * Describes a file by name, hash string and byte count held as an int.
 */
namespace Broker.Application.Common.Models
{
    public class FileDetails
    {
        public string FileName { get; set; }
        public int Bytes { get; set; }
        public string FileHash { get; set; }
    }
}
