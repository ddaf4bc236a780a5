/*
 * Holds one chunk string together with a password string.
 */
namespace Broker.Application.Common.Models
{
    public class LiteReceiveChunkResponse
    {
        public string Chunk { get; set; }
        public string Password { get; set; }
    }
}
