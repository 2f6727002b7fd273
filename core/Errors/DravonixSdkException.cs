namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// Code is the service's error code (such as NOT_FOUND), or one of the client's own checks.
/// </summary>
public sealed class DravonixSdkException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
