/*
 * Reports whether any session is still open. The request needs no parameters, and the handler runs
 * a single existence query on Sessions.
 */
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.Session.Queries;

public class GetIsSessionOpenQuery : IRequest<bool>
{
}

/// <summary>
/// Any session without a CompletedAt counts as open.
/// </summary>
public class GetIsSessionOpenQueryHandler : IRequestHandler<GetIsSessionOpenQuery, bool>
{
    private readonly IApplicationDbContext _dbContext;

    public GetIsSessionOpenQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<bool> Handle(GetIsSessionOpenQuery request, CancellationToken cancellationToken)
    {
        // The result is true as soon as one session has no CompletedAt, so an empty table, or one
        // where every session is completed, gives false.
        return await _dbContext.Sessions.AnyAsync(m => m.CompletedAt == null, cancellationToken);
    }
}
