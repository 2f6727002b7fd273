/*
 * Facet request naming a field, with TopN defaulting to twenty when omitted.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record FacetRequest(string Field, int TopN = 20);
