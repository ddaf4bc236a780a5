/*
 * Marks a stored session as finished. The handler loads the session by its integer key, stamps
 * CompletedAt with the current UTC time and saves it, which makes the open-session query stop
 * counting it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using MediatR;

namespace Broker.Application.Session.Commands;

public class CompleteSessionCommand : IRequest<Unit>
{
    public int Id { get; set; }
}

public class CompleteSessionCommandHandler : IRequestHandler<CompleteSessionCommand, Unit>
{
    private readonly IApplicationDbContext _dbContext;

    public CompleteSessionCommandHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Unit> Handle(CompleteSessionCommand request, CancellationToken cancellationToken)
    {
        // FindAsync takes the key inside an object array and returns null when no row matches,
        // hence the check below.
        var session = await _dbContext.Sessions.FindAsync(new object[] { request.Id }, cancellationToken);
        if (session == null)
            throw new Exception("Session not found");
        session.CompletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
