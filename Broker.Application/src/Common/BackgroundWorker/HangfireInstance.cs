using System;
using System.Threading.Tasks;
using MediatR;

namespace Broker.Application.Common.BackgroundWorker
{
    /// <summary>
    /// Holder that passes commands from background jobs to MediatR.
    /// </summary>
    public class HangfireInstance
    {
        public IMediator Mediator { private get; set; }

        public HangfireInstance(IMediator mediator)
        {
            Mediator = mediator;
        }
        
        public Task Send(IRequest command)
        {
            // Guards against a setter that replaced the mediator with null.
            if (Mediator == null) throw new Exception("Mediator not initialized");
            
            // The job awaits the handler, so its scope (and DbContext) outlives the handler's work.
            return Mediator.Send(command);
        }
    }
}
