/*
 * Registers the application layer's services for dependency injection. Each interface gets a
 * scoped implementation, so one instance is shared within a scope and a new one is built for each
 * scope. MediatR is then told to scan this assembly for its request handlers, such as the session,
 * status and subscribe handlers.
 */
using System.Reflection;
using Broker.Application.Common.Concrete;
using Broker.Application.Common.Interfaces;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Polly;

namespace Broker.Application;

public static class ConfigureServices
{
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        services.AddScoped<IEncryptionService, ThreeKeyEncryptionService>();
        services.AddScoped<ICertificateGenerator, BouncyCastleCertificateGenerator>();
        services.AddScoped<ISecureStorageEndpointPool, SecureStoragePool>();
        services.AddScoped<ISettingRepository, SettingRepository>();
        services.AddScoped<IFileRetriever, NimbusFileRetriever>();
        services.AddScoped<IFileSender, NimbusFileSender>();
        services.AddScoped<IFileRemover, NimbusFileRemover>();
        services.AddScoped<core.Interfaces.IAtlasClient, AtlasClient>();
        services.AddScoped<IHotCache, FileBasedHotCache>();

        // Scanning the executing assembly means a new handler added to this project is picked up
        // without its own registration line.
        services.AddMediatR(a => { a.RegisterServicesFromAssemblies(Assembly.GetExecutingAssembly()); });
        return services;
    }
}
