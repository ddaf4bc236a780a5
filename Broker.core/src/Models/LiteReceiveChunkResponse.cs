namespace Broker.core.Models
{
    public class LiteReceiveChunkResponse
    {
        /// <summary>
        /// Base64String of the chunk
        /// </summary>
        public string Chunk { get; set; }


        /// <summary>
        /// This will only be present on subsequent requests after the first chunk
        /// </summary>
        public string Password { get; set; }
    }
}
