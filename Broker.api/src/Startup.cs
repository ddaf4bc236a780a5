/*
 * ASP.NET Core startup for the broker API. The constructor installs the static Serilog logger.
 * ConfigureServices registers MVC controllers, the application services, a SQLite DatabaseContext
 * with lazy-loading proxies, and a Hangfire server backed by a second SQLite database. Configure
 * seeds the database synchronously before it adds routing and maps controllers, so the schema and
 * settings rows are in place before the endpoint pipeline is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Broker.api.Filters;
using Broker.api.Helpers;
using Broker.api.Services;
using Broker.Application;
using Broker.Application.Common.BackgroundWorker;
using Broker.Application.Common.Interfaces;
using Broker.database;
using Broker.Domain.Entities;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;

namespace Broker.api
{
    public class Startup
    {
        /// <summary>
        /// The loopback port Kestrel listens on, set by Program from Hosting:LocalPort.
        /// </summary>
        public static int LocalServerPort;

        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
            // This replaces the global Log.Logger that static calls such as Log.Debug in handlers
            // write to. Sinks come from configuration, and a console sink is always added.
            Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(configuration).WriteTo.Console().CreateLogger();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            services.AddApplicationServices();

            // SQLite here; lazy-loading proxies load the virtual navigations on first read.
            services.AddDbContext<DatabaseContext>(options => options
                .UseLazyLoadingProxies()
                .UseSqlite(_configuration.GetConnectionString("BrokerDatabase")));
            // The interface is resolved to the scoped DatabaseContext. Code asking for either type
            // within one scope therefore shares one instance and one change tracker.
            services.AddScoped<IApplicationDbContext>(provider => provider.GetRequiredService<DatabaseContext>());

            // Deferred commands travel as IRequest, so their type names go with the job arguments.
            services.AddHangfire(configuration => configuration
                .UseSerializerSettings(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects })
                .UseSQLiteStorage(_configuration.GetConnectionString("HangfireDatabase"), new SQLiteStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
            // The Hangfire server processes jobs inside this process, polling the SQLite queue
            // every second as set by QueuePollInterval.
            services.AddHangfireServer();
            services.AddScoped<HangfireInstance>();

            services.AddScoped<LocalConnectionOnlyActionFilter>();
            services.AddHostedService<HangfireJobSetupService>();
        }

        public void Configure(IApplicationBuilder app)
        {
            InitialiseDatabase(app.ApplicationServices);

            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        /// <summary>
        /// Makes the schema, seeds the settings from the Settings section and writes the facts about
        /// this machine that the health check publishes.
        /// </summary>
        private void InitialiseDatabase(IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            // EnsureCreated builds the schema only when the database does not exist yet. An
            // existing database is left as it is, and no migrations are applied.
            dbContext.Database.EnsureCreated();

            // A missing Settings section binds to null, so the loop then runs over an empty list.
            foreach (var defaultSetting in _configuration.GetSection("Settings").Get<List<Setting>>() ?? new List<Setting>())
            {
                // This lookup queries the database, not the tracker. A key listed twice in the
                // section is therefore not found on its second pass, because the first row is only
                // tracked and not yet saved, and it is added again.
                var setting = dbContext.Settings.FirstOrDefault(m => m.Key == defaultSetting.Key);
                if (setting == null)
                {
                    // The configured object itself is stored, with Value set to its DefaultValue.
                    defaultSetting.Value = defaultSetting.DefaultValue;
                    dbContext.Settings.Add(defaultSetting);
                    continue;
                }

                // OverrideDefaultOnStart replaces the stored default; EnforceDefaultOnStart forces
                // the default over the stored value.
                if (defaultSetting.OverrideDefaultOnStart)
                    setting.DefaultValue = defaultSetting.DefaultValue;
                // The order matters. With both flags set, the default is replaced first, so Value
                // takes the new configured default. For example, stored DefaultValue "false",
                // Value "true" and configured "true" give both "true". With only
                // EnforceDefaultOnStart, Value becomes the stored default "false".
                if (defaultSetting.EnforceDefaultOnStart)
                    setting.Value = setting.DefaultValue;
            }

            // These rows are rewritten on every start. AppVersion is null when the assembly has no
            // version.
            var machineSettings = new Dictionary<string, string>
            {
                ["Hostname"] = Environment.MachineName,
                ["LocalIP"] = NetworkHelper.GetLocalIPAddress(),
                ["WanIP"] = NetworkHelper.GetWANIPAddress(),
                ["OperatingSystem"] = RuntimeInformation.OSDescription,
                ["ProcessorType"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["AppVersion"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            };
            // This is an upsert by key: missing keys are added and existing ones are overwritten.
            foreach (var (key, value) in machineSettings)
            {
                var setting = dbContext.Settings.FirstOrDefault(m => m.Key == key);
                if (setting == null)
                    dbContext.Settings.Add(new Setting { Key = key, Value = value });
                else
                    setting.Value = value;
            }

            // One SaveChanges commits both loops in a single EF Core transaction, so a failure
            // leaves none of these changes stored.
            dbContext.SaveChanges();
        }
    }
}
