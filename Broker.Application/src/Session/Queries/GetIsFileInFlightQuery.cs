/*
 * Answers whether a file with a given hash is already in flight for either party of a transfer,
 * using a single existence check on the InflightFiles table.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.Session.Queries;

public class GetIsFileInFlightQuery : IRequest<bool>
{
    public string FileHash { get; set; } = null!;
    public string SenderId { get; set; } = null!;
    public string RecipientId { get; set; } = null!;
}

public class GetIsFileInFlightQueryHandler : IRequestHandler<GetIsFileInFlightQuery, bool>
{
    private readonly IApplicationDbContext _dbContext;

    public GetIsFileInFlightQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<bool> Handle(GetIsFileInFlightQuery request, CancellationToken cancellationToken)
    {
        // A row matches when its hash is equal and its ProfileId is the sender's or the
        // recipient's. For example, a row for hash H and profile B makes a query with sender A and
        // recipient B return true.
        return await _dbContext.InflightFiles.AnyAsync(m => m.FileHash.Equals(request.FileHash) && (m.ProfileId.Equals(request.SenderId) || m.ProfileId.Equals(request.RecipientId)), cancellationToken);
    }
}
