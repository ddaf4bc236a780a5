using System;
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
        
        public void Send(IRequest command)
        {
            // Guards against a setter that replaced the mediator with null.
            if (Mediator == null) throw new Exception("Mediator not initialized");
            
            // The send is not awaited, so failures inside the handler do not reach the caller.
            Mediator.Send(command);
        }
    }
}
