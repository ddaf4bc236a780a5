/*
 * Pairs an integer id with chunk data held as a string.
 */
using System.Net.Sockets;

namespace Broker.core.Models
{
    public class ChunkQueueItem
    {
        public int Id { get; set; }

        public string ChunkData { get; set; }
    }
}
