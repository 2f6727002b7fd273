namespace Dravonix.Sdk.Core.Authentication;

/// <summary>
/// Supplied by the caller; the transport asks it for a bearer token before every request.
/// </summary>
public interface IDravonixAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
