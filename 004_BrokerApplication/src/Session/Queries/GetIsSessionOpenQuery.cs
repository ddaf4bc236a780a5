using MediatR;

namespace Broker.Application.Session.Queries;

public class GetIsSessionOpenQuery : IRequest<bool>
{
}
