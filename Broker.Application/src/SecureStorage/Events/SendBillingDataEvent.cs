/*
 * A MediatR request carries billing figures for a batch, and its handler reports them. The handler
 * builds a five-part tuple from the stored "EndpointId" setting, a fixed code, the byte count, a
 * label holding the endpoint count, and the batch identifier. It posts that tuple through the
 * Atlas client. If the post returns false, the tuple is serialized to JSON and saved as an
 * AtlasDelayedCall row.
 */
namespace Broker.Application.SecureStorage.Events {
    using Broker.Application.Common.Interfaces;
    using Broker.core.Interfaces;
    using Broker.Domain.Entities;
    using MediatR;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class SendBillingDataEvent : IRequest {
        public string BatchIdentifier { get; set; }
        public int PayloadBytes { get; set; }
        public int ReceivingEndpointCount { get; set; }
    }

    public class SendBillingDataEventHandler : IRequestHandler<SendBillingDataEvent> {
        private readonly IApplicationDbContext _dbContext;
        private readonly ISettingRepository _settings;
        private readonly IAtlasClient _atlasClient;

        public SendBillingDataEventHandler(IApplicationDbContext dbContext, ISettingRepository settings, IAtlasClient atlasClient)
        {
            _dbContext = dbContext;
            _settings = settings;
            _atlasClient = atlasClient;
        }

        public async Task Handle(SendBillingDataEvent notification, CancellationToken cancellationToken)
        {
            try {
                var billingObject = Tuple.Create(_settings.GetSetting("EndpointId").Value,
                    "BDTSTO",
                    notification.PayloadBytes.ToString(),
                    $"Broker data transfer (storage/bytes) #{notification.ReceivingEndpointCount}CSEP",
                    notification.BatchIdentifier);

                // The post is given CancellationToken.None, so the caller's token cannot cancel
                // it; only the save below honours that token.
                if (await _atlasClient.PostBillingData(billingObject, CancellationToken.None))
                    return;
                _dbContext.AtlasDelayedCalls.Add(new AtlasDelayedCall() { CreatedDate = DateTime.UtcNow, CallName = "BillingAdditional", CallData = JsonConvert.SerializeObject(billingObject) });
                await _dbContext.SaveChangesAsync(cancellationToken);
            } catch (Exception e) {
                // Exceptions from the setting lookup, the post or the save are logged and
                // swallowed, so the caller never sees them.
                Log.Error(e, "Error processing billing data");
            }
        }
    }
}
