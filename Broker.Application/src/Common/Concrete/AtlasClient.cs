/*
 * Talks to the central server over REST. It checks whether the server is reachable, joins the
 * private network to get a token, and posts billing data, profiles and healthchecks. It also looks
 * up profiles and replays queued billing calls stored in the database. Both base addresses are
 * built once in the constructor from settings, and every request gets a pair of service-token
 * headers from AuthHeaders. PostBillingData, SendHealthcheck and RetrieveProfile call IsAvailable
 * first and stop early when it is false. ProcessDelayedCalls relies on PostBillingData returning
 * false, so a queued call stays in the table for a later run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.core.Interfaces;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Broker.Application.Common.Concrete
{
    public class AtlasClient : IAtlasClient
    {
        private readonly IConfiguration _configuration;
        private readonly ISettingRepository _settings;
        private readonly IApplicationDbContext _dbContext;
        /// <summary>
        /// _endpoint is the central server that every request goes to. _fqdn is this broker's own
        /// address and is only sent as a parameter when joining the network.
        /// </summary>
        private readonly string _endpoint;
        private readonly string _fqdn;

        public AtlasClient(IConfiguration configuration, ISettingRepository settings,
            IApplicationDbContext dbContext)
        {
            _configuration = configuration;
            _settings = settings;
            _dbContext = dbContext;
            // Settings are read once here, so a later change to CentralServerId, EndpointId or
            // PrivateNetworkDomain is not seen by this instance. Both addresses use the same
            // domain and differ only in the host label.
            _endpoint = "https://" + settings.GetSetting("CentralServerId").Value + "." +
                        settings.GetSetting("PrivateNetworkDomain").Value;
            _fqdn = "https://" + settings.GetSetting("EndpointId").Value + "." +
                    settings.GetSetting("PrivateNetworkDomain").Value;
        }

        /// <summary>
        /// Returns true only for a successful response. Any exception is logged and reported as
        /// false instead of propagating, so callers can use the result as a plain gate.
        /// </summary>
        public async Task<bool> IsAvailable(CancellationToken cancellationToken)
        {
            try
            {
                var client = new RestClient(_endpoint);

                var request = new RestRequest("ConnectionTest/Avaliable", Method.POST);
                // Uses this endpoint's own service token, not the shared one.
                foreach (var val in AuthHeaders(false))
                {
                    request.AddHeader(val.Key, val.Value);
                }

                var response = await client.ExecuteAsync(request, cancellationToken);

                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error has occured check Atlas status");
                return false;
            }
        }

        /// <summary>
        /// Returns null for any status other than 200 OK. Unlike the other calls it logs and
        /// rethrows exceptions, so callers must handle both a null token and an exception.
        /// </summary>
        public async Task<Token> JoinNetwork(CancellationToken cancellationToken)
        {
            try
            {
                Log.Information("Joining network with {0}", _fqdn);

                var client = new RestClient(_endpoint);

                var request = new RestRequest("PrivateNetwork/JoinNetwork", Method.POST);
                request.AddParameter("fqdn", _fqdn);
                // Legacy tunnel mode comes from configuration rather than the settings repository,
                // and it defaults to false when UseLegacyTunnelMode is absent.
                request.AddParameter("useLegacyMode", _configuration.GetValue<bool>("UseLegacyTunnelMode", false));
                
                // Joining is the only call made with AuthHeaders(true), so it is the only request
                // sent with the shared service token.
                foreach (var val in AuthHeaders(true))
                {
                    request.AddHeader(val.Key, val.Value);
                }

                var response = await client.ExecuteAsync(request, cancellationToken);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.Error("Unable to get token from Atlas");
                    return null;
                }

                return JsonConvert.DeserializeObject<Token>(response.Content);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error has occured getting toke from Atlas");
                throw ex;
            }
        }

        /// <summary>
        /// Returns false when the server is unreachable, the post is unsuccessful or anything
        /// throws. ProcessDelayedCalls treats false as a reason to keep the queued row.
        /// </summary>
        public async Task<bool> PostBillingData(object billingData, CancellationToken cancellationToken)
        {
            try
            {
                if (!await IsAvailable(cancellationToken))
                    return false;

                var client = new RestClient(_endpoint);

                var request = new RestRequest("Publish/BillingEvent/", Method.POST);
                request.AddJsonBody(billingData);
                foreach (var val in AuthHeaders(false))
                {
                    request.AddHeader(val.Key, val.Value);
                }

                var response = await client.ExecuteAsync(request, cancellationToken);

                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error calling PostBillingData");
                return false;
            }
        }

        /// <summary>
        /// Makes no availability check first and throws on any unsuccessful response, so the caller
        /// sees an exception rather than a false result.
        /// </summary>
        public async Task PublishProfile(object profile, CancellationToken cancellationToken)
        {
            var client = new RestClient(_endpoint);

            var request = new RestRequest("Publish/Profile/", Method.POST);
            request.AddJsonBody(profile);
            foreach (var val in AuthHeaders(false))
            {
                request.AddHeader(val.Key, val.Value);
            }

            var response = await client.ExecuteAsync(request, cancellationToken);
            if (!response.IsSuccessful)
                throw new Exception("Could not publish profile.");
        }


        /// <summary>
        /// Returns quietly when the server is unreachable, but throws when the post itself is
        /// unsuccessful.
        /// </summary>
        public async Task SendHealthcheck(CancellationToken cancellationToken)
        {
            if (!await IsAvailable(cancellationToken))
                return;

            // filter out service last run settings
            var serviceRuns = _settings.GetSettings()
                .Where(m => m.Key.StartsWith("ServiceLastRun"))
                .ToDictionary(d => d.Key.Replace("ServiceLastRun", ""), d => d.Value);

            // endpoint ids of paired devices
            var pairedEndpoints = _dbContext.Endpoints.Select(m => m.ProfileIdentifier).ToList();

            // Service-run keys lose their prefix, so ServiceLastRunSync is sent as Sync. Replace
            // removes every occurrence of that text, not only the leading one. QueueCount reports
            // how many delayed calls are still waiting to be replayed.
            var healthcheckData = new
            {
                Label = "Broker",
                EndpointId = _settings.GetSetting("EndpointId").Value,
                AppVersion = _settings.GetSetting("AppVersion").Value,
                QueueCount = _dbContext.AtlasDelayedCalls.Count(),
                Hostname = _settings.GetSetting("Hostname").Value,
                WanIP = _settings.GetSetting("WanIP").Value,
                LocalIP = _settings.GetSetting("LocalIP").Value,
                OperatingSystem = _settings.GetSetting("OperatingSystem").Value,
                ProcessorType = _settings.GetSetting("ProcessorType").Value,
                ServiceLastRun = serviceRuns,
                PairedDevices = pairedEndpoints
            };

            var client = new RestClient(_endpoint);

            var request = new RestRequest("Healthcheck/", Method.POST);
            request.AddJsonBody(healthcheckData);

            foreach (var val in AuthHeaders(false))
            {
                request.AddHeader(val.Key, val.Value);
            }
                
            
            var response = await client.ExecuteAsync(request, cancellationToken);
            if (!response.IsSuccessful)
                throw new Exception("Could not publish healthcheck data.");
        }

        /// <summary>
        /// Chooses the shared token pair when useSharedToken is true and this endpoint's own pair
        /// otherwise. Values are read from settings on every call, so changed tokens take effect
        /// without rebuilding the client.
        /// </summary>
        private Dictionary<string, string> AuthHeaders(bool useSharedToken)
        {
            var headers = new Dictionary<string, string>();
            if (useSharedToken)
            {
                headers.Add("CF-Access-Client-Id", _settings.GetSetting("SharedServiceTokenClientId").Value);
                headers.Add("CF-Access-Client-Secret", _settings.GetSetting("SharedServiceTokenSecret").Value);
            }
            else {
                headers.Add("CF-Access-Client-Id", _settings.GetSetting("ServiceTokenClientId").Value);
                headers.Add("CF-Access-Client-Secret", _settings.GetSetting("ServiceTokenSecret").Value);
            }

            return headers;
        }
        
        /// <summary>
        /// Replays queued calls. Only a CallName of billingadditional, compared case-insensitively,
        /// is handled, so rows with any other name are never completed and stay in the table.
        /// </summary>
        public async Task ProcessDelayedCalls(CancellationToken cancellationToken)
        {
            // Process outstanding requests
            if (_dbContext.AtlasDelayedCalls.Any())
            {
                // ToList takes a snapshot, so rows can be removed from the set while the loop
                // runs.
                foreach (var call in _dbContext.AtlasDelayedCalls.ToList())
                {
                    var complete = false;
                    if (call.CallName.ToLower() == "billingadditional")
                    {
                        complete = await PostBillingData(call.CallData, cancellationToken);
                    }

                    // Only delte if complete
                    if (complete)
                    {
                        _dbContext.AtlasDelayedCalls.Remove(call);
                        // Saving after each removal keeps finished calls deleted even if a later
                        // step throws. A failed post only leaves its own row for the next run.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null without sending a search when the server is unreachable. The endpoint
        /// string is passed as the value parameter of the search.
        /// </summary>
        public async Task<BriefProfile?> RetrieveProfile(string endpoint, CancellationToken cancellationToken)
        {
            if (!await IsAvailable(cancellationToken))
            {
                return null;
            }

            var client = new RestClient(_endpoint);

            var request = new RestRequest("Profiles/SearchProfiles", Method.GET);
            request.AddParameter("value", endpoint);
            foreach (var val in AuthHeaders(false))
            {
                request.AddHeader(val.Key, val.Value);
            }

            var response = await client.ExecuteAsync(request, cancellationToken);
            
            // The first profile the search returns, or null when it returns none.
            return JsonConvert.DeserializeObject<List<BriefProfile>>(response.Content)?.FirstOrDefault();

        }
     
        
    }
}
