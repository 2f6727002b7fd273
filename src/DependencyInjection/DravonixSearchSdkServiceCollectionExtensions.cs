using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dravonix.Sdk.Core;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Search.DependencyInjection;

public static class DravonixSearchSdkServiceCollectionExtensions
{
    /// <summary>
    /// Core services come first. TryAdd then keeps any IDravonixSearchSdk registered earlier, so
    /// calling this twice does not duplicate it.
    /// </summary>
    public static IServiceCollection AddDravonixSearchSdk(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.AddDravonixSdkCore(configure);
        services.TryAddSingleton<IDravonixSearchSdk, DravonixSearchSdk>();
        return services;
    }

    /// <summary>
    /// Unlike the other overloads, this one skips AddDravonixSdkCore and registers only the given
    /// transport and the search SDK.
    /// </summary>
    public static IServiceCollection AddDravonixSearchSdk(this IServiceCollection services, IDravonixTransport transport)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(transport);

        // Clears earlier transports so the supplied instance is the only one resolved.
        // AddSingleton alone would leave them registered.
        services.RemoveAll<IDravonixTransport>();
        services.AddSingleton(transport);
        services.TryAddSingleton<IDravonixSearchSdk, DravonixSearchSdk>();
        return services;
    }

    public static IServiceCollection AddDravonixSearchSdk(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure,
        IDravonixAccessTokenProvider tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(tokenProvider);

        services.AddDravonixSdkCore(configure, tokenProvider);
        services.TryAddSingleton<IDravonixSearchSdk, DravonixSearchSdk>();
        return services;
    }
}
