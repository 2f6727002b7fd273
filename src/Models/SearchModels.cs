/*
 * Immutable records for stored documents, per-item and batch write outcomes, and result pages,
 * plus a query tree serialized polymorphically by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Search.Models;

public sealed record SearchDocument(string Id, IReadOnlyDictionary<string, object?> Fields);

public sealed record PutDocumentItemResult(string DocumentId, bool Success, string? Error = null);

public sealed record PutDocumentsResult(int Total, int Succeeded, int Failed, IReadOnlyList<PutDocumentItemResult> Items);

public sealed record SearchDocumentData(string Id, IReadOnlyDictionary<string, object?> Fields);

public sealed record SearchDocumentPage(long TotalCount, int From, int Size, IReadOnlyList<SearchDocument> Documents);

/// <summary>
/// Serialization writes a "$type" property naming each node's kind, for example "and" for
/// AndQueryNode, so deserialization can rebuild the matching subtype.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(MatchQueryNode),  "match")]
[JsonDerivedType(typeof(ExactQueryNode),  "exact")]
[JsonDerivedType(typeof(RangeQueryNode),  "range")]
[JsonDerivedType(typeof(KnnQueryNode),    "knn")]
[JsonDerivedType(typeof(HybridQueryNode), "hybrid")]
[JsonDerivedType(typeof(AndQueryNode),    "and")]
[JsonDerivedType(typeof(OrQueryNode),     "or")]
[JsonDerivedType(typeof(NotQueryNode),    "not")]
public abstract record QueryNode;

/// <summary>
/// Leaf node pairing one field name with the text to match.
/// </summary>
public sealed record MatchQueryNode(string Field, string Text) : QueryNode;
