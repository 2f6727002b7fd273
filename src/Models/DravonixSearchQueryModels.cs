/*
 * Records describing a search request and its response. A request is a query with optional
 * sorting, facets, paging and returned fields. A response has total hits, scored hits with field
 * values and optional facet counts.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record SearchQueryRequest(
    QueryNode Query,
    IReadOnlyList<SortClause>? Sort = null,
    IReadOnlyList<FacetRequest>? Facets = null,
    PageRequest? Page = null,
    IReadOnlyList<string>? RetrievableFields = null);

public sealed record SearchHit(
    string DocumentId,
    double Relevance,
    IReadOnlyDictionary<string, object?> Fields);

public sealed record FacetBucket(string Value, long Count);

public sealed record FacetResult(string Field, IReadOnlyList<FacetBucket> Buckets);

public sealed record SearchResults(
    long TotalHits,
    IReadOnlyList<SearchHit> Hits,
    IReadOnlyList<FacetResult>? Facets = null);
