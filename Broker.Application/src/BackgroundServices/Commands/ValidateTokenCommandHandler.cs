/*
 * Refreshes the broker's network credentials from the Atlas client, at most once every 300 seconds
 * unless no client id is stored yet. It writes the response's tunnel configuration as JSON to
 * tunnelCredentials.json, stores a changed tunnel identifier and changed service token pair in
 * settings, and then records the run time as seconds since the Unix epoch. ShouldCheckNow reads
 * that stored time on the next run to decide whether to call again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.core.Interfaces;
using MediatR;
using Serilog;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using static Microsoft.Extensions.Configuration.ConfigurationBinder;

namespace Broker.Application.BackgroundServices.Commands
{
    public class ValidateTokenCommandHandler : IRequestHandler<ValidateTokenCommand>
    {
        private readonly ISettingRepository _settingRepository;
        private readonly IAtlasClient _atlasClient;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly IConfiguration _configuration;

        public ValidateTokenCommandHandler(
            ISettingRepository settingRepository,
            IAtlasClient atlasClient,
            IHostingEnvironment hostingEnvironment,
            IConfiguration configuration)
        {
            _settingRepository = settingRepository;
            _atlasClient = atlasClient;
            _hostingEnvironment = hostingEnvironment;
            _configuration = configuration;
        }

        public async Task Handle(ValidateTokenCommand request, CancellationToken cancellationToken)
        {
            Log.Debug("Validating tokens with Atlas");

            string currentServiceTokenClientId = _settingRepository.GetSetting("ServiceTokenClientId").Value;
            string currentServiceTokenSecret = _settingRepository.GetSetting("ServiceTokenSecret").Value;

            string currentTunnelIdentifier = _settingRepository.GetSetting("CFTunnelIdentifier").Value;

            string lastLookupString = _settingRepository.GetSetting("ServiceLastRunValidateTokens").Value;

            // Only the client id decides whether a token exists; a stored secret with an empty
            // client id still forces a check.
            bool shouldCheck = ShouldCheckNow(!String.IsNullOrEmpty(currentServiceTokenClientId), lastLookupString);

            if (!shouldCheck)
                return;

            // try and retrieve a token from central
            var response = await _atlasClient.JoinNetwork(cancellationToken);

            // Returning before the run time is stored means the next run is not held back by the
            // 300-second gate.
            if (response == null)
            {
                Log.Error("Could not get token from central");
                return;
            }

            // The file is written even when the tunnel configuration is null, before the tunnel
            // identifier check below.
            var json = JsonConvert.SerializeObject(response.CloudflareConfiguration);

            // The suffix is joined to the content root by plain string concatenation, so it must
            // carry its own separator. Example: root "/app" and suffix "/data" give
            // "/app/data/tunnelCredentials.json".
            var filePath = System.IO.Path.Combine(_hostingEnvironment.ContentRootPath + _configuration.GetValue<string>("RootPathSuffix"), "tunnelCredentials.json");

            await File.WriteAllTextAsync(filePath, json, cancellationToken);

            if (response.CloudflareConfiguration != null && !String.IsNullOrEmpty(response.CloudflareConfiguration.TunnelID))
            {
                // The identifier is written only when it differs from the stored one, which avoids
                // a needless settings update.
                if (currentTunnelIdentifier != response.CloudflareConfiguration.TunnelID)
                {
                    await _settingRepository.UpdateSetting("CFTunnelIdentifier",
                        response.CloudflareConfiguration.TunnelID);
                }
            }

            // Both values must be non-empty, and at least one must differ from the stored pair. A
            // partial response never overwrites the stored token.
            if (!String.IsNullOrEmpty(response.ClientId) && !String.IsNullOrEmpty(response.Secret) && 
                (currentServiceTokenClientId != response.ClientId || currentServiceTokenSecret != response.Secret))
            {
                Log.Information("New tokens received from Atlas. Updating System Settings.");
                // update settings with new token
                await _settingRepository.UpdateSetting("ServiceTokenClientId", response.ClientId);
                await _settingRepository.UpdateSetting("ServiceTokenSecret", response.Secret);
            }

            // This is the same epoch-seconds calculation that ShouldCheckNow compares against. The
            // value is stored as a decimal string.
            double secondsSinceEpoch = DateTime.UtcNow
                .Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            
            await _settingRepository.UpdateSetting("ServiceLastRunValidateTokens", secondsSinceEpoch.ToString());
        }

        /// <summary>
        /// Returns true when there is no client id or no recorded run time. Otherwise it returns
        /// true only when more than 300 seconds have passed since the last run.
        /// </summary>
        private bool ShouldCheckNow(bool hasToken, string lastCheck)
        {
            if (!hasToken)
                return true; // first time service running

            if (String.IsNullOrEmpty(lastCheck))
                return true;

            double secondsSinceEpoch = DateTime.UtcNow
                .Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;

            // Example: last run 1000, now 1301 gives 301 > 300, so the check runs; at exactly 300
            // seconds it does not.
            return secondsSinceEpoch - Convert.ToDouble(lastCheck) > 300;
        }
    }
}
