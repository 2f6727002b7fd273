/*
 * Runs the application's Program on Kestrel for tests and builds SDK clients aimed at it. Reading
 * Address starts the host, so CreateSdk starts it too; AccessToken, fixed at initialization,
 * reaches the host as a setting.
 */
using Dravonix.Sdk.Search;
using Dravonix.Sdk.Search.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Dravonix.Sdk.Search.Tests;

/// <summary>
/// The stand-in service on a free loopback port, started on first use of Address.
/// </summary>
public sealed class StubServer : WebApplicationFactory<Program>
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port.
    /// </summary>
    public StubServer() => UseKestrel(0);

    public string? AccessToken { get; init; }

    public Uri Address
    {
        get
        {
            StartServer();
            return ClientOptions.BaseAddress;
        }
    }

    public IDravonixSearchSdk CreateSdk() => new ServiceCollection()
        .AddDravonixSearchSdk(options => options.BaseAddress = Address)
        .BuildServiceProvider()
        .GetRequiredService<IDravonixSearchSdk>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // A null token adds no setting at all.
        if (AccessToken is not null)
        {
            builder.UseSetting("AccessToken", AccessToken);
        }
    }
}
