/*
 * Composite nodes: two hold lists of child clauses, one wraps a single clause.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record AndQueryNode(IReadOnlyList<QueryNode> Clauses) : QueryNode;

public sealed record OrQueryNode(IReadOnlyList<QueryNode> Clauses) : QueryNode;

public sealed record NotQueryNode(QueryNode Clause) : QueryNode;
