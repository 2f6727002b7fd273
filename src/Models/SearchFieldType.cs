/*
 * Field kinds, serialized to JSON as member names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Search.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SearchFieldType
{
    FullText,
    Exact,
    Number,
    Date,
    Vector,
}
