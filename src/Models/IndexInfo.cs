/*
 * Immutable snapshot of an index's schema, status, document count and timestamps.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record IndexInfo(string IndexId, IndexSchema Schema, string Status, long DocumentCount, DateTimeOffset CreatedAt, DateTimeOffset? UpdatedAt = null);
