/*
 * Hosted service that, at startup, replaces the recurring Hangfire schedule with a fixed set of
 * MediatR commands. It opens a DI scope to resolve the mediator, clears recurring jobs in the
 * current job storage, then registers each command under its type name with a cron expression read
 * from configuration.
 */
using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Broker.Application.BackgroundServices.Commands;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.api.Services
{
    public class HangfireJobSetupService : BackgroundService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IConfiguration _configuration;

        public HangfireJobSetupService(IServiceScopeFactory serviceScopeFactory, IConfiguration configuration)
        {
            _serviceScopeFactory = serviceScopeFactory;
            _configuration = configuration;
        }
        /// <summary>
        /// Runs once at startup: clears every recurring job in Hangfire storage, then registers one
        /// recurring job per background command, so only these remain scheduled.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetService<IMediator>();

            // Has to precede the registrations: running it afterwards would delete the jobs just
            // added, since it removes every recurring job found.
            RemoveExistingJobs();

            AddOrUpdate<BuildHotFileCacheCommand>(mediator, stoppingToken);
            AddOrUpdate<HealthCheckPublishCommand>(mediator, stoppingToken);
            AddOrUpdate<ProfilePublishCommand>(mediator, stoppingToken);
            AddOrUpdate<PublishDelayedCallsCommand>(mediator, stoppingToken);
            AddOrUpdate<RemoveExpiredFilesCommand>(mediator, stoppingToken);
            AddOrUpdate<RetryDeleteCommand>(mediator, stoppingToken);
            AddOrUpdate<SyncFilesCommand>(mediator, stoppingToken);
            AddOrUpdate<UpdateEndpointOnlineStatusCommand>(mediator, stoppingToken);
            AddOrUpdate<ValidateTokenCommand>(mediator, stoppingToken);
        }

        private void AddOrUpdate<TCommand>(IMediator mediator, CancellationToken stoppingToken) where TCommand : IRequest, new()
        {
            // Using the type name as the job id keeps one job per command, so a later startup
            // updates it instead of adding a duplicate; the default interval is five minutes.
            RecurringJob.AddOrUpdate(typeof(TCommand).Name,
                                () => mediator.Send(new TCommand(), stoppingToken),
                                GetCronExpression(typeof(TCommand).Name, 5));
        }

        private void RemoveExistingJobs()
        {
            // The connection is disposed when the method returns, after every listed id has been
            // removed.
            using var connection = Hangfire.JobStorage.Current.GetConnection();
            foreach (var recurringJob in connection.GetRecurringJobs())
            {
                Hangfire.RecurringJob.RemoveIfExists(recurringJob.Id);
            }
        }

        private string GetCronExpression(string serviceName, int defaultIntervalMins)
        {
            var minutes = _configuration.GetValue($"ServiceRuntimeWaitMins:{serviceName}", defaultIntervalMins.ToString());
            return "*/" + minutes + " * * * *";
        }
    }
}
