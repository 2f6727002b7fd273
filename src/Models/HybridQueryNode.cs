/*
 * Node holding several subqueries, a fusion name defaulting to reciprocalRank, and optional
 * weights.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record HybridQueryNode(
    IReadOnlyList<QueryNode> Queries,
    string Fusion = "reciprocalRank",
    IReadOnlyList<double>? Weights = null
) : QueryNode;
