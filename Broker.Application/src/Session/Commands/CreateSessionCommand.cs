/*
 * Records the start of a session. The handler builds a Session entity from the request's
 * identifier, calling application and IP address, stamps StartedAt in UTC and saves it. It then
 * returns the entity's integer Id, which CompleteSessionCommand takes later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Domain.Entities;
using MediatR;

namespace Broker.Application.Session.Commands;

public class CreateSessionCommand : IRequest<int>
{
    /// <summary>
    /// This string is stored as the session's Identifier and is separate from the integer Id that
    /// the handler returns.
    /// </summary>
    public string Id { get; set; } = null!;
    public string CallingApplication { get; set; } = null!;
    
    public string IpAddress { get; set; } = null!;
}

public class CreateSessionCommandHandler : IRequestHandler<CreateSessionCommand, int>
{
    private readonly IApplicationDbContext _dbContext;

    public CreateSessionCommandHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<int> Handle(CreateSessionCommand request, CancellationToken cancellationToken)
    {
        var newSession = new Domain.Entities.Session { Identifier = request.Id, CallingApplication = request.CallingApplication, IpAddress = request.IpAddress, StartedAt=DateTime.UtcNow};
        _dbContext.Sessions.Add(newSession);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Id is read only after SaveChangesAsync, because the save is what sets the key on the
        // entity.
        return newSession.Id;
    }
}
