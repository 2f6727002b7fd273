/*
 * Checks the Search SDK's three registration overloads, using a StubServer that xUnit shares
 * across this class. Repeated option registrations must leave one SDK and one transport, the token
 * overload must send a bearer token the server checks, and the transport overload must leave only
 * the given transport. Each test ends with a real ListAsync call, which shows that the registered
 * services reach a server.
 */
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;
using Dravonix.Sdk.Search.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Dravonix.Sdk.Search.Tests;

public sealed class RegistrationTests(StubServer server) : IClassFixture<StubServer>
{
    [Fact]
    public async Task Options_overload_registers_one_sdk_and_transport_that_call_the_configured_address()
    {
        // Registered twice to show that the second call adds no duplicate; both calls use the same
        // address, so it does not matter which options are kept.
        var services = new ServiceCollection()
            .AddDravonixSearchSdk(options => options.BaseAddress = server.Address)
            .AddDravonixSearchSdk(options => options.BaseAddress = server.Address);

        Assert.Single(services, service => service.ServiceType == typeof(IDravonixSearchSdk));
        Assert.Single(services, service => service.ServiceType == typeof(IDravonixTransport));
        var sdk = services.BuildServiceProvider().GetRequiredService<IDravonixSearchSdk>();
        Assert.NotNull(await sdk.Indexes.ListAsync());
    }

    [Fact]
    public async Task Token_provider_overload_sends_the_bearer_token()
    {
        // A second server that requires this token; the shared class server stays open.
        using var secured = new StubServer { AccessToken = "secret" };

        // Each call builds a new container, so the two SDKs below differ only in the token they
        // send.
        IDravonixSearchSdk Sdk(string token) => new ServiceCollection()
            .AddDravonixSearchSdk(options => options.BaseAddress = secured.Address, new FixedTokenProvider(token))
            .BuildServiceProvider()
            .GetRequiredService<IDravonixSearchSdk>();

        Assert.NotNull(await Sdk("secret").Indexes.ListAsync());
        // The server's own error code reaches Code, not the HTTP_401 fallback.
        var refused = await Assert.ThrowsAsync<DravonixSdkException>(() => Sdk("wrong").Indexes.ListAsync());
        Assert.Equal("UNAUTHENTICATED", refused.Code);
    }

    [Fact]
    public async Task Transport_overload_replaces_every_earlier_transport()
    {
        // Built by hand with the real server's address, while the earlier registration points at
        // localhost, so a passing ListAsync shows that this transport is the one in use.
        var transport = new DravonixHttpTransport(new HttpClient(), new DravonixSdkOptions { BaseAddress = server.Address });
        var provider = new ServiceCollection()
            .AddDravonixSearchSdk(options => options.BaseAddress = new Uri("http://localhost/"))
            .AddDravonixSearchSdk(transport)
            .BuildServiceProvider();

        // GetServices returns every registration, so Single proves that the first transport was
        // replaced rather than kept alongside this one.
        Assert.Same(transport, Assert.Single(provider.GetServices<IDravonixTransport>()));
        Assert.NotNull(await provider.GetRequiredService<IDravonixSearchSdk>().Indexes.ListAsync());
    }

    private sealed class FixedTokenProvider(string token) : IDravonixAccessTokenProvider
    {
        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(token);
    }
}
