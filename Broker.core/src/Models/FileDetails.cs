/*
 * Describes a file by name, int byte count and hash string.
 */
namespace Broker.core.Models
{
    public class FileDetails
    {
        public string FileName { get; set; }

        public int Bytes { get; set; }

        public string FileHash { get; set; }
    }
}
