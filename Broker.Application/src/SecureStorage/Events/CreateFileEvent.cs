/*
 * Pushes a new file's encrypted payload to endpoints and records where it landed. The handler asks
 * the file sender to store the payload, adds a location row for each receiver it knows locally,
 * and saves all of them in one call. It then sends a billing event for the batch and returns how
 * many location rows it added.
 */
namespace Broker.Application.SecureStorage.Events {
    using Broker.Application.Common.Interfaces;
    using Broker.Domain.Entities;
    using MediatR;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends an already saved file's encrypted payload to the cold storage endpoints; the result is
    /// the number of endpoints that now hold a copy.
    /// </summary>
    public class CreateFileEvent : IRequest<int> {
        /// <summary>
        /// The SecureFile key written as SecureFileId on every location row.
        /// </summary>
        public int Id { get; set; }
        public string EncryptedPayload { get; set; }
        public string BackendIdentifier { get; set; }
        public string EndpointId { get; set; }
        public string DestinationGroup { get; set; }
        public int PayloadByteLength { get; set; }
    }

    public class CreateFileEventHandler : IRequestHandler<CreateFileEvent, int> {
        private readonly IFileSender _fileSender;
        private readonly IApplicationDbContext _dbContext;
        private readonly IMediator _mediator;

        public CreateFileEventHandler(IFileSender fileSender, IApplicationDbContext dbContext, IMediator mediator)
        {
            _fileSender = fileSender;
            _dbContext = dbContext;
            _mediator = mediator;
        }

        public async Task<int> Handle(CreateFileEvent notification, CancellationToken cancellationToken)
        {
            // Receivers are matched to local Endpoint rows by ProfileIdentifier with
            // case-sensitive Equals.
            var receivingEndpoints = await _fileSender.Store(notification.EncryptedPayload, notification.BackendIdentifier, notification.EndpointId, notification.DestinationGroup, cancellationToken);

            var receivingEndpointCount = 0;
            foreach (var receivingEndpoint in receivingEndpoints)
            {
                // Receivers with no local Endpoint row get no location row and are not counted.
                var endpoint = _dbContext.Endpoints.FirstOrDefault(m => m.ProfileIdentifier.Equals(receivingEndpoint.ProfileIdentifier));
                if (endpoint == null)
                    continue;

                _dbContext.SecureFileLocations.Add(new SecureFileLocation { SecureFileId = notification.Id, EndpointId = endpoint.Id, TransferedAt = DateTime.UtcNow });
                receivingEndpointCount++;
            }

            // One save covers all rows; if it throws, no billing event is sent.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // If no endpoint accepted the payload, nothing is billed.
            if (receivingEndpoints.Any())
            {
                // Example: three receivers, one without a local row, give two location rows and a
                // result of 2, while billing reports 3. Each send gets a fresh batch identifier.
                await _mediator.Send(new SendBillingDataEvent
                {
                    BatchIdentifier = Guid.NewGuid().ToString(),
                    PayloadBytes = notification.PayloadByteLength,
                    ReceivingEndpointCount = receivingEndpoints.Count
                }, cancellationToken);
            }

            return receivingEndpointCount;
        }
    }
}
