/*
 * MediatR request for a file sync, carrying one delay setting that defaults to 1.
 */
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class SyncFilesCommand : IRequest
    {
        public int DelayBetweenTransferSec { get; set; } = 1;
    }
}
