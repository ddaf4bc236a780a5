/*
 * Declares an empty MediatR request type that carries no data.
 */
using Broker.Application.Common.Interfaces;
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class RetryDeleteCommand : IRequest
    {
    }
}
