using Broker.Application.SecureStorage.Command.Post;
using Broker.database;
using Broker.Domain.Entities;
using Hangfire;
using Hangfire.SqlServer;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Internal;
using Broker.Application.Resiliency;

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
        /// Runs once at startup: clears every recurring job in Hangfire storage, then registers the
        /// retry and cleanup jobs, so only these two remain scheduled.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetService<IMediator>();

            // Removal runs before registration; otherwise jobs registered by earlier runs under
            // other ids would keep firing alongside the new ones.
            RemoveExistingJobs();

            // The job id is the command type name, which is also the configuration key for its
            // interval, so renaming the class changes both.
            RecurringJob.AddOrUpdate(nameof(SecureStoragePostCommand),
                                () => mediator.Send(new SecureStoragePostCommand { RetryFlag = true }, stoppingToken),
                                GetCronExpression(nameof(SecureStoragePostCommand), 5));

            RecurringJob.AddOrUpdate(nameof(RetryPolicyCleanupCommand),
                                () => mediator.Send(new RetryPolicyCleanupCommand() { DaysAge=15 }, stoppingToken),
                                GetCronExpression(nameof(RetryPolicyCleanupCommand), 5));
        }

        /// <summary>
        /// Removes every recurring job in the current storage, not only the ones this service adds.
        /// </summary>
        private void RemoveExistingJobs()
        {
            using var connection = Hangfire.JobStorage.Current.GetConnection();
            foreach (var recurringJob in connection.GetRecurringJobs())
            {
                Hangfire.RecurringJob.RemoveIfExists(recurringJob.Id);
            }
        }

        private string GetCronExpression(string serviceName, int defaultIntervalMins)
        {
            // The value is concatenated as text, so it must be a whole minute count that forms a
            // valid cron step.
            var minutes = _configuration.GetValue($"ServiceRuntimeWaitMins:{serviceName}", defaultIntervalMins.ToString());
            return "*/" + minutes + " * * * *";
        }
    }
}
