/*
 * Pairs an integer Id with a string of chunk data.
 */
namespace Broker.Application.Common.Models
{
    public class ChunkQueueItem
    {
        public int Id { get; set; }
        public string ChunkData { get; set; }
    }
}
