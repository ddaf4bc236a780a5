/*
 * Runs a background loop that repeatedly asks the secure storage endpoint pool to refresh its
 * online status, then waits a configured number of minutes before the next pass. Before looping it
 * checks the "ServicesDisabled" configuration list and returns at once if this class's name is
 * listed. Each pass resolves the pool from a new dependency injection scope, so no scoped instance
 * outlives a single update.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Broker.api.Services
{
    public class BackendOnlineStatusService : HostedService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IConfiguration _configuration;

        public BackendOnlineStatusService(IServiceScopeFactory serviceScopeFactory, IConfiguration configuration)
        {
            _serviceScopeFactory = serviceScopeFactory;
            _configuration = configuration;
        }
        
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            //Check if disabled and do nothing
            var servicesDisabled = _configuration.GetSection("ServicesDisabled").Get<string[]>();
            // The match is case-insensitive, and a missing section gives null, which lets the
            // service run.
            if (servicesDisabled != null && servicesDisabled.Contains(GetType().Name, StringComparer.OrdinalIgnoreCase))
            {
                Serilog.Log.Information("Service {0} disabled and will not run", GetType().Name);
                return;
            }
            
            //Grab settings
            var delay = _configuration.GetValue<int>("ServiceRuntimeWaitMins:BackendOnlineStatus", 1);

            // The wait comes from "ServiceRuntimeWaitMins:BackendOnlineStatus" and defaults to 1
            // minute when that key is absent. Cancellation is checked before each pass and also
            // ends the wait early.
            while (!cancellationToken.IsCancellationRequested)
            {
                Serilog.Log.Debug("Service Invoked > {0} <", "HealthCheckPublishService");
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    //Grab a single instance
                    var endpointPool = scope.ServiceProvider.GetRequiredService<ISecureStorageEndpointPool>();

                    //Call the update
                    try
                    {
                        // Any exception is logged and swallowed, so one failed update does not
                        // stop the loop; the next attempt follows after the usual delay.
                        await endpointPool.UpdateOnlineStatus();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Error in Backend Online Status Service");
                    }
                }
                
                Serilog.Log.Debug("Background Service {0} is sleeping for {1} minutes before running again", 
                    GetType().Name, delay);
                //Wait the configured amount of time
                await Task.Delay(TimeSpan.FromMinutes(delay), cancellationToken);
            }

            Serilog.Log.Debug("Background Service {0} Has Stopped. Stopped By Cancellation Request: {1}", 
                GetType().Name, cancellationToken.IsCancellationRequested);
        }
    }
}
