namespace Dravonix.Sdk.Core.Configuration;

public sealed class DravonixSdkOptions
{
    /// <summary>
    /// Request paths are resolved against this address, so it should end with a slash.
    /// </summary>
    public Uri? BaseAddress { get; set; }
}
