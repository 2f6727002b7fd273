/*
 * Vector similarity metrics, serialized to JSON as names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Search.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VectorMetric
{
    Cosine,
    DotProduct,
    Euclidean,
}
