/*
 * Declares one storage endpoint as seen by the broker. It has a profile identifier, groups, read
 * and write latency, and nullable last read and write times, plus async send, receive,
 * availability, removal and online-check operations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Broker.Application.Common.Models;

namespace Broker.Application.Common.Interfaces
{
    public interface INimbusClient
    {
        public string ProfileIdentifier { get; set; }
        public List<string> Groups { get; set; }
        public decimal ReadLatency { get; set; }
        public decimal WriteLatency { get; set; }
        public DateTime? LastRead { get; set; }
        public DateTime? LastWrite { get; set; }
        Task<bool> Send(string payload, string fileName, string fileHash, string senderIdentifer);
        Task<string> Receive(string fileName, string fileHash);
        Task<FileDetails> IsFileAvailableForRecall(string fileName);
        Task<bool> Remove(string fileName);
        /// <summary>
        /// Callers get the cached status by default and must pass false to ask for a fresh one.
        /// </summary>
        Task<bool> IsEndpointOnline(bool returnFromCache = true);
    }
}
