/*
 * Finds secure files whose DeleteAfter time has passed and that still have at least one
 * SecureFileLocation row. It sends a DeleteFileEvent through the mediator for each one, in turn. A
 * failure on one file is logged and the loop continues. Files with no location rows are not picked
 * up.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.SecureStorage.Events;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.BackgroundServices.Commands
{
    public class RemoveExpiredFilesCommand : IRequest
    {
    }
    
    public class RemoveExpiredFilesCommandHandler : IRequestHandler<RemoveExpiredFilesCommand>
    {
        private readonly IApplicationDbContext _dbContext;
        private readonly IMediator _mediator;

        public RemoveExpiredFilesCommandHandler(IApplicationDbContext dbContext, IMediator mediator)
        {
            _dbContext = dbContext;
            _mediator = mediator;
        }

        public async Task Handle(RemoveExpiredFilesCommand request, CancellationToken cancellationToken)
        {
            // Check DB for any files that need removing
            var expiredFiles = _dbContext.SecureFiles.Where(m => m.DeleteAfter != null && m.DeleteAfter < DateTime.UtcNow && m.SecureFileLocation.Any()).ToList();
                
            // When no file qualifies, the method only logs at Debug level and returns.
            if (!expiredFiles.Any())
            {
                Log.Debug("Remove Expired Files - Nothing to do.");
                return;
            }
                
            // Remove Each File
            foreach (var file in expiredFiles)
            {
                try
                {
                    Log.Information("Removing expired file with ID {0}", file.Id.ToString());
                    
                    var deleteRequest = new DeleteFileEvent
                    {
                        Identifier = file.FileIdentifier
                    };

                    // Each send is awaited before the next file starts, so deletions run one at a
                    // time.
                    await _mediator.Send(deleteRequest, cancellationToken);
                }
                catch (Exception e)
                {
                    // The exception is logged with the file's Id and swallowed, so later files are
                    // still processed.
                    Log.Error(e, "Unable to remove expired secure file > {0} <", file.Id);
                }
            }
        }
    }
}
