/*
 * Node pairing a field name with an untyped value of any kind.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record ExactQueryNode(string Field, object Value) : QueryNode;
