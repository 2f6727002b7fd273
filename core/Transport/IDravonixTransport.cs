/*
 * SDK clients send their requests through this interface; the generic overload also returns the
 * deserialized reply body.
 */
namespace Dravonix.Sdk.Core.Transport;

public interface IDravonixTransport
{
    Task<T> SendAsync<T>(DravonixSdkRequest request, CancellationToken cancellationToken = default);

    Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default);
}
