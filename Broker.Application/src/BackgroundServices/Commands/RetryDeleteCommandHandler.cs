/*
 * Retries deleting every secure file record whose ToBeDeleted flag is set. For each one it sends a
 * DeleteFileCommand through MediatR with UseDeferredDelete set to false. It then removes the
 * database record only if no SecureFileLocations rows point at it. A failed delete for one file is
 * logged as a warning and the loop moves on to the next file.
 */
using Broker.Application.Common.Interfaces;
using Broker.Application.SecureStorage.Commands;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.BackgroundServices.Commands
{
    public class RetryDeleteCommandHandler : IRequestHandler<RetryDeleteCommand>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IMediator _mediator;

        public RetryDeleteCommandHandler(IApplicationDbContext dbContext, IMediator mediator)
        {
            _dbContext = dbContext;
            _mediator = mediator;
        }

        public async Task Handle(RetryDeleteCommand request, CancellationToken cancellationToken)
        {
            // ToList loads all flagged records up front, so the loop works on a fixed list while
            // removals are saved inside it.
            var files = _dbContext.SecureFiles.Where(_ => _.ToBeDeleted).ToList();
            if (!files.Any()) return;

            foreach (var file in files)
            {
                try
                {
                    try
                    {
                        await _mediator.Send(new DeleteFileCommand
                        {
                            FileIdentifier = file.FileIdentifier,
                            UseDeferredDelete = false
                        }, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed so that one failing file does not stop the
                        // remaining files from being retried.
                        Log.Warning(e, "Unable to delete remote files for {0}", file.FileIdentifier);
                    }
                }
                finally
                {
                    // This runs even when the delete throws, so a record whose locations are
                    // already gone is still removed, unless the delete removed it already.
                    var hasLocations = await _dbContext.SecureFileLocations.AnyAsync(_ => _.SecureFileId == file.Id);
                    // Example: a file with two locations where one remote delete failed still has
                    // a location row, so its record stays for a later run.
                    if (!hasLocations && await _dbContext.SecureFiles.AnyAsync(_ => _.Id == file.Id))
                    {
                        _dbContext.SecureFiles.Remove(file);
                        // Changes are saved per file, so removals for earlier files are already
                        // stored before a later file is handled.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }
                }
            }
        }
    }
}
