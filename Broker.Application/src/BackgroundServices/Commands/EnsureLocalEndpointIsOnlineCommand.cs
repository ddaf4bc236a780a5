/*
 * Checks that the local endpoint can reach the private network before a request goes on, and
 * throws an exception carrying a user-facing message when it cannot. Two settings act as a
 * short-lived cache of the last check: its timestamp and its "true"/"false" result. If an offline
 * result was stored less than 10 seconds ago, the handler throws at once without probing.
 * Otherwise it runs the base class's IsLocalEndpointOnline probe, stores the new timestamp and
 * result, and throws if the probe failed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Base;
using Broker.Application.Common.Interfaces;
using Broker.core.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.BackgroundServices.Commands
{
    /// <summary>
    /// Carries no data; sending it through MediatR only triggers the online check.
    /// </summary>
    public class EnsureLocalEndpointIsOnlineCommand : IRequest
    {
    }

    public class EnsureLocalEndpointIsOnlineCommandHandler : GlobalBase, IRequestHandler<EnsureLocalEndpointIsOnlineCommand>
    {
        private readonly ISettingRepository _settings;

        public EnsureLocalEndpointIsOnlineCommandHandler(IApplicationDbContext dbContext, ISettingRepository settings, IAtlasClient atlasClient) 
                    : base(atlasClient, settings, dbContext)
        {
            _settings = settings;
        }

        public async Task Handle(EnsureLocalEndpointIsOnlineCommand request, CancellationToken cancellationToken)
        {
            var errorMessageIfOffline = "Not connected to Nimbus network. Try again in 5 minutes.";
            var logEntryIfOffline = "Attempted process request, however local endpoint is not resolvable to the private network";

            var lastCheckedLocalEndpointTimeStamp = _settings.GetSetting("LastCheckIsOnlineTimeStamp").Value;
            var lastCheckedLocalEndpointResult = _settings.GetSetting("LastCheckIsOnline").Value;

            if (lastCheckedLocalEndpointTimeStamp != null)
            {
                // Only a cached failure short-circuits, so a recent success still probes again.
                // Example: a failure stored 4 seconds ago throws here; one stored 12 seconds ago
                // falls through to a fresh probe. A timestamp with no stored result reads as
                // false, so it counts as offline.
                if ((DateTime.UtcNow - Convert.ToDateTime(lastCheckedLocalEndpointTimeStamp)).TotalSeconds < 10 && 
                    !Convert.ToBoolean(lastCheckedLocalEndpointResult))
                {
                    Log.Error(logEntryIfOffline + " (CACHED RESULT)");
                    // throw so we bubble up to the controller so end user sees the error meaningfully
                    throw new Exception(errorMessageIfOffline);
                }
            }

            var isOnline = await IsLocalEndpointOnline();

            // The timestamp is written in a format that Convert.ToDateTime above can read back,
            // and it is written for both outcomes.
            await _settings.UpdateSetting("LastCheckIsOnlineTimeStamp",
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));

            if (isOnline)
            {
                await _settings.UpdateSetting("LastCheckIsOnline", "true");
                return;
            }

            // Storing the failure lets calls in the next 10 seconds throw from the cache instead
            // of probing.
            await _settings.UpdateSetting("LastCheckIsOnline", "false");
            Log.Error(logEntryIfOffline);
            //throw so we bubble up to the controller so end user sees the error meaningfully
            throw new Exception(errorMessageIfOffline);
        }
    }
}
