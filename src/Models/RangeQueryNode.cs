/*
 * Field node with optional Gte and Lt bounds, each null when omitted.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record RangeQueryNode(string Field, object? Gte = null, object? Lt = null) : QueryNode;
