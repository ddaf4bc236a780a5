using Broker.Application.Common.BackgroundWorker;
using Hangfire;
using MediatR;

namespace CommandScheduler
{
    /// <summary>
    /// Deferred commands: each is queued as a Hangfire background job that sends it through
    /// HangfireInstance in a scope of its own.
    /// </summary>
    public static class CommandSchedulerExtensions
    {
        public static string Enqueue(this IMediator mediator, IRequest command)
        {
            return BackgroundJob.Enqueue<HangfireInstance>(instance => instance.Send(command));
        }
    }
}
