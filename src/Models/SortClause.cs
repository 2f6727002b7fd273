/*
 * Sort clause naming a field, with Descending defaulting to false when omitted.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record SortClause(string Field, bool Descending = false);
