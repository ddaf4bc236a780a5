/*
 * A base class that lets derived classes look up a secure file's storage locations and check
 * whether this broker's own endpoint answers a health check. The constructor is protected, so only
 * subclasses can create it. Its fields are private, so subclasses reach them only through these
 * methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.core.Interfaces;
using Broker.Domain.Entities;
using RestSharp;
using Serilog;

namespace Broker.Application.Base
{
    public class GlobalBase
    {
        private readonly IAtlasClient _atlasClient;
        private readonly ISettingRepository _settings;
        private readonly IApplicationDbContext _dbContext;

        protected GlobalBase(IAtlasClient atlasClient, ISettingRepository settings, IApplicationDbContext dbContext)
        {
            _atlasClient = atlasClient;
            _settings = settings;
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns every location row for the given SecureFileId, or an empty list when there are
        /// none.
        /// </summary>
        protected List<SecureFileLocation> GetSecureFileLocationsById(int id) =>
            _dbContext.SecureFileLocations.Where(_ => _.SecureFileId.Equals(id)).ToList();

        protected async Task<bool> IsLocalEndpointOnline()
        {
            try
            {
                // The host is the EndpointId setting used as a subdomain of the
                // PrivateNetworkDomain setting, and the path is /Comms/.
                var client = new RestClient($"https://{_settings.GetSetting("EndpointId").Value}.{_settings.GetSetting("PrivateNetworkDomain").Value}/Comms/");
                var request = new RestRequest("/HealthCheck/");
                
                // The service token id and secret go out as Cloudflare Access headers.
                request.AddHeaders(new Dictionary<string, string>
                {
                    ["CF-Access-Client-Id"] = _settings.GetSetting("ServiceTokenClientId").Value,
                    ["CF-Access-Client-Secret"]= _settings.GetSetting("ServiceTokenSecret").Value
                });
                
                var response = await client.ExecuteAsync(request);
                Log.Verbose($"Receieved Response HTTP/{response.StatusCode}");
                Log.Verbose("Receieved Response Content/ " + response.Content);
                // This is true only for a completed response with a 2xx status; any other status
                // returns false.
                return response.IsSuccessful;
            }
            catch (System.Exception e)
            {
                // Any exception, including one raised while reading settings, is logged at Debug
                // level and reported as offline.
                Log.Debug(e, "Unable to confirm local endpoint is online");
                return false;
            }
        }
    }
}
