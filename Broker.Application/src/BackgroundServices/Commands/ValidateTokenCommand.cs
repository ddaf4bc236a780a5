/*
 * An empty MediatR request that carries no data, acting only as a signal to its handler.
 */
using Broker.Application.Common.Exceptions;
using Broker.Application.Common.Interfaces;
using MediatR;

namespace Broker.Application.BackgroundServices.Commands
{
    public class ValidateTokenCommand : IRequest
    {

    }
}
