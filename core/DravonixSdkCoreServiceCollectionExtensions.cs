/*
 * Registers the SDK's core services in a dependency-injection container: one options object,
 * filled by running the caller's configure action, and a singleton HTTP transport built from those
 * options and an optional access-token provider. The token overload registers its provider first
 * and then runs the plain overload, so the provider is already registered when the container first
 * builds the transport.
 */
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dravonix.Sdk.Core;

public static class DravonixSdkCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the options and the HTTP transport with TryAdd, so a second call adds nothing.
    /// </summary>
    public static IServiceCollection AddDravonixSdkCore(this IServiceCollection services, Action<DravonixSdkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new DravonixSdkOptions();
        configure(options);
        // The configure action has already run above even when TryAdd keeps an earlier options
        // instance, so a later call's settings are dropped.
        services.TryAddSingleton(options);
        // Runs on first resolve; GetService gives null when no provider is registered, and the
        // transport then sends no Authorization header.
        services.TryAddSingleton<IDravonixTransport>(provider => new DravonixHttpTransport(
            new HttpClient(),
            provider.GetRequiredService<DravonixSdkOptions>(),
            provider.GetService<IDravonixAccessTokenProvider>()));
        return services;
    }

    public static IServiceCollection AddDravonixSdkCore(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure,
        IDravonixAccessTokenProvider tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);

        // A provider registered earlier is kept and this one is dropped.
        services.TryAddSingleton(tokenProvider);
        return services.AddDravonixSdkCore(configure);
    }
}
