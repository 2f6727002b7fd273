/*
 * Records for index schemas and delete results; field definitions default to retrievable, with
 * Dimensions and Metric left null.
 */
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Search.Models;

public sealed record IndexFieldDefinition(
    string Name,
    SearchFieldType Type,
    bool Retrievable = true,
    int? Dimensions = null,
    VectorMetric? Metric = null);

public sealed record IndexSchema(IReadOnlyList<IndexFieldDefinition> Fields);

public sealed record DeleteDocumentsResult(long Removed);
