namespace Dravonix.Sdk.Core.Transport;

public sealed class DravonixSdkRequest
{
    public required string Method { get; init; }

    /// <summary>
    /// Relative to the options' base address.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Sent as JSON, serialized by its runtime type.
    /// </summary>
    public object? Body { get; init; }

    public IReadOnlyDictionary<string, string>? Query { get; init; }
}
