/*
 * Wraps the HTTP calls a broker node makes to a central server: an availability probe, joining the
 * private network for a token, posting billing data, publishing a profile, sending a health check
 * and searching profiles. The server address and this node's own address are built once in the
 * constructor from settings, and each request takes its credentials from AuthHeaders. Billing,
 * health check and profile search first call IsAvailable, so each costs an extra round trip.
 * ProcessDelayedCalls replays queued billing calls through PostBillingData and deletes each one
 * only after it succeeds.
 */
using Broker.core.Models;
using Broker.database.Entities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Broker.core.Interfaces.Concrete
{
    public class AtlasClient : IAtlasClient
    {
        private readonly IConfiguration _configuration;
        private readonly ISettingRepository _settings;
        private readonly IDatabaseRepository<AtlasDelayedCall> _atlasDelayedCallRepository;
        private readonly IDatabaseRepository<Endpoint> _endpoints;

        private readonly string _endpoint;
        private readonly string _fqdn;

        public AtlasClient(IConfiguration configuration, ISettingRepository settings, IDatabaseRepository<AtlasDelayedCall> atlasDelayedCallRepository, IDatabaseRepository<Endpoint> endpoints)
        {
            _configuration = configuration;
            _settings = settings;
            _atlasDelayedCallRepository = atlasDelayedCallRepository;
            _endpoints = endpoints;

            _endpoint = "https://" + settings.GetSetting("CentralServerId").Value + "." + settings.GetSetting("PrivateNetworkDomain").Value;
            _fqdn = "https://" + settings.GetSetting("EndpointId").Value + "." + settings.GetSetting("PrivateNetworkDomain").Value;
        }

        /// <summary>
        /// Check whether Atlas is available
        /// </summary>
        public bool IsAvailable()
        {
            // Any exception from building or sending the request is logged and reported as false,
            // so callers can use this as a gate without their own try block.
            try
            {
                RestClient restClient = new RestClient(_endpoint);
                // Uses this node's own token pair; IsSuccessful needs a completed request with a
                // 2xx status.
                RestRequest restRequest = new RestRequest("ConnectionTest/Avaliable", Method.POST);
                foreach (KeyValuePair<string, string> header in AuthHeaders(false))
                {
                    restRequest.AddHeader(header.Key, header.Value);
                }
                IRestResponse response = restClient.Execute(restRequest);
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error has occured check Atlas status");
                return false;
            }
        }

        /// <summary>
        /// Join the private network and retrieve a token
        /// </summary>
        public Token JoinNetwork()
        {
            try
            {
                Log.Information("Joining network with {0}", _fqdn);
                RestClient restClient = new RestClient(_endpoint);
                RestRequest restRequest = new RestRequest("PrivateNetwork/JoinNetwork", Method.POST);
                restRequest.AddParameter("fqdn", _fqdn);
                // The legacy flag comes from application configuration, not the settings store,
                // and is false when UseLegacyTunnelMode is absent.
                restRequest.AddParameter("useLegacyMode", _configuration.GetValue("UseLegacyTunnelMode", false));

                // The only call that sends the shared token pair; every other call sends this
                // node's own pair.
                foreach (KeyValuePair<string, string> header in AuthHeaders(true))
                {
                    restRequest.AddHeader(header.Key, header.Value);
                }
                IRestResponse response = restClient.Execute(restRequest);
                // Only exactly 200 counts, so any other status, even another 2xx code, yields
                // null, while exceptions are rethrown below; callers must handle both outcomes.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.Error("Unable to get token from Atlas");
                    return null;
                }
                return JsonConvert.DeserializeObject<Token>(response.Content);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error has occured getting toke from Atlas");
                // Unlike the other methods here, a failure after logging reaches the caller
                // instead of becoming a return value.
                throw ex;
            }
        }

        /// <summary>
        /// Post billing data to atlas
        /// </summary>
        public bool PostBillingData(object billingData)
        {
            try
            {
                // Returns false without sending when the probe fails; ProcessDelayedCalls relies
                // on false to keep a queued call for a later pass.
                if (IsAvailable() == false)
                {
                    return false;
                }

                RestClient restClient = new RestClient(_endpoint);
                RestRequest restRequest = new RestRequest("Publish/BillingEvent/", Method.POST);
                restRequest.AddJsonBody(billingData);
                foreach (KeyValuePair<string, string> header in AuthHeaders(false))
                {
                    restRequest.AddHeader(header.Key, header.Value);
                }
                IRestResponse response = restClient.Execute(restRequest);
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error calling PostBillingData");
                // Never throws; every failure becomes false.
                return false;
            }
        }

        /// <summary>
        /// Sends without the availability probe and reports failure by throwing rather than by
        /// returning a flag.
        /// </summary>
        public async Task PublishProfile(object profile)
        {
            RestClient restClient = new RestClient(_endpoint);
            RestRequest restRequest = new RestRequest("Publish/Profile/", Method.POST);
            restRequest.AddJsonBody(profile);
            foreach (KeyValuePair<string, string> header in AuthHeaders(false))
            {
                restRequest.AddHeader(header.Key, header.Value);
            }

            var result = await restClient.ExecuteAsync(restRequest);
            if (result.IsSuccessful == false)
            {
                throw new Exception("Could not publish profile.");
            }
        }

        public async Task SendHealthcheck()
        {
            // An unreachable server ends the health check silently; only a failed post after a
            // successful probe throws.
            if (IsAvailable() == false)
            {
                return;
            }

            // Collects every setting whose key starts with ServiceLastRun, keyed by the rest of
            // the name; for example ServiceLastRunCleanup with value T becomes the entry Cleanup
            // mapped to T.
            Dictionary<string, string> timeStamps = _settings.GetSettings().Where(m => m.Key.StartsWith("ServiceLastRun"))
                .ToDictionary(d => d.Key.Replace("ServiceLastRun", ""), d => d.Value);

            // Lists the profile identifier of every stored endpoint row, with no filter for online
            // state or identifier format.
            List<string> addressBook = _endpoints.Read().Select(m => m.ProfileIdentifier).ToList();

            string endpointId = _settings.GetSetting("EndpointId").Value;
            string version = _settings.GetSetting("AppVersion").Value;

            // The member names of this anonymous object become the JSON property names the server
            // receives, so renaming one changes the payload; delayedCallQueue is the queue size at
            // send time.
            var healthCheckData = new
            {
                node = "Broker",
                nodeId = endpointId,
                nodeVersion = version,
                delayedCallQueue = await _atlasDelayedCallRepository.Count(),
                hostName = _settings.GetSetting("Hostname").Value,
                wanIp = _settings.GetSetting("WanIP").Value,
                localIp = _settings.GetSetting("LocalIP").Value,
                osVersion = _settings.GetSetting("OperatingSystem").Value,
                cpu = _settings.GetSetting("ProcessorType").Value,
                timestamps = timeStamps,
                addressBook = addressBook

            };

            RestClient restClient = new RestClient(_endpoint);
            RestRequest restRequest = new RestRequest("Healthcheck/", Method.POST);
            restRequest.AddJsonBody(healthCheckData);
            foreach (KeyValuePair<string, string> header in AuthHeaders(false))
            {
                restRequest.AddHeader(header.Key, header.Value);
            }

            if (restClient.Execute(restRequest).IsSuccessful == false)
            {
                throw new Exception("Could not publish healthcheck data.");
            }
        }

        /// <summary>
        /// Picks which client id and secret from settings fill the two access headers: the shared
        /// pair when useSharedToken is true, otherwise this node's own pair.
        /// </summary>
        private Dictionary<string, string> AuthHeaders(bool useSharedToken)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (useSharedToken)
            {
                headers.Add("CF-Access-Client-Id", _settings.GetSetting("SharedServiceTokenClientId").Value);
                headers.Add("CF-Access-Client-Secret", _settings.GetSetting("SharedServiceTokenSecret").Value);
            }
            else
            {
                headers.Add("CF-Access-Client-Id", _settings.GetSetting("ServiceTokenClientId").Value);
                headers.Add("CF-Access-Client-Secret", _settings.GetSetting("ServiceTokenSecret").Value);
            }
            return headers;
        }


        public async Task ProcessDelayedCalls()
        {
            // The count check skips reading the queue when it is empty.
            if (await _atlasDelayedCallRepository.Count() > 0)
            {
                foreach (AtlasDelayedCall atlasDelayedCall in _atlasDelayedCallRepository.Read())
                {
                    var result = false;
                    // Only calls named billingadditional, in any letter case, are replayed; any
                    // other name leaves result false, so that row stays queued untouched.
                    if (atlasDelayedCall.CallName.ToLower() == "billingadditional")
                    {
                        result = PostBillingData(atlasDelayedCall.CallData);
                    }

                    // A row is deleted only after the server accepted it, so a failed or skipped
                    // replay is tried again on the next pass.
                    if (result)
                    {
                        await _atlasDelayedCallRepository.Delete(atlasDelayedCall.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the server is unavailable, the body deserializes to null or the search
        /// returns no profile; otherwise the first profile found.
        /// </summary>
        public BriefProfile RetrieveProfile(string endpoint)
        {
            if (IsAvailable() == false) return null;

            RestClient restClient = new RestClient(_endpoint);
            RestRequest restRequest = new RestRequest("Profiles/SearchProfiles", Method.GET);
            restRequest.AddParameter("value", endpoint);
            foreach (KeyValuePair<string, string> header in AuthHeaders(false))
            {
                restRequest.AddHeader(header.Key, header.Value);
            }

            // There is no try block here, so a body that cannot be read as a JSON list raises an
            // exception that reaches the caller; a non-success response still has its body
            // deserialized.
            List<BriefProfile> profiles = JsonConvert.DeserializeObject<List<BriefProfile>>(restClient.Execute(restRequest).Content);
            if (profiles == null)
            {
                return null;
            }
            // When several profiles match, only the first in the server's order is returned.
            return profiles.FirstOrDefault();
        }
    }
}
