// Usage: dotnet run --project example -- <service address> [access token]
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Search;
using Dravonix.Sdk.Search.DependencyInjection;
using Dravonix.Sdk.Search.Models;
using Microsoft.Extensions.DependencyInjection;

Action<DravonixSdkOptions> configure = options => options.BaseAddress = new Uri(args[0].TrimEnd('/') + "/");
// A second argument selects the token overload, so every request carries that fixed bearer token.
var services = args.Length > 1
    ? new ServiceCollection().AddDravonixSearchSdk(configure, new FixedTokenProvider(args[1]))
    : new ServiceCollection().AddDravonixSearchSdk(configure);
var sdk = services.BuildServiceProvider().GetRequiredService<IDravonixSearchSdk>();

// A fixed id: if a run stops before the final delete, the next run's CreateAsync is refused
// because the index already exists.
const string indexId = "example-books";
// The vector field needs both Dimensions and Metric, and each embedding below holds exactly three
// numbers to match.
var index = await sdk.Indexes.CreateAsync(indexId, new IndexSchema(
[
    new("title", SearchFieldType.FullText),
    new("category", SearchFieldType.Exact),
    new("year", SearchFieldType.Number),
    new("embedding", SearchFieldType.Vector, Dimensions: 3, Metric: VectorMetric.Cosine),
]));
Console.WriteLine($"created {index.IndexId}: {index.Status}, {index.Schema.Fields.Count} fields");

SearchDocument Book(string id, string title, string category, int year, float[] embedding) =>
    new(id, new Dictionary<string, object?> { ["title"] = title, ["category"] = category, ["year"] = year, ["embedding"] = embedding });
var put = await sdk.Documents.PutAsync(indexId,
[
    Book("1", "Search engines in practice", "tech", 2018, [1f, 0f, 0f]),
    Book("2", "Vector search explained", "tech", 2023, [0.8f, 0.2f, 0f]),
    Book("3", "Searching for the perfect bread", "food", 2020, [0f, 1f, 0f]),
    Book("4", "Garden notes", "home", 2021, [0f, 0f, 1f]),
]);
// Documents are accepted or refused one by one, so Succeeded can be lower than Total.
Console.WriteLine($"put {put.Succeeded} of {put.Total} documents");

var book = await sdk.Documents.GetAsync(indexId, "2");
// The ! assumes the document exists, because GetAsync gives null for a missing one.
Console.WriteLine($"document 2: {book!.Fields["title"]}");
// TotalCount is the whole index's document count, not the size of this two-document page.
var page = await sdk.Documents.ListAsync(indexId, from: 0, size: 2);
Console.WriteLine($"page: {string.Join(", ", page!.Documents.Select(d => d.Id))} of {page.TotalCount}");

// All three clauses must hold: a title match on the text, category other than home, and year at
// least 2019. Hits come newest first, with counts per category.
var results = await sdk.Queries.QueryAsync(indexId, new SearchQueryRequest(
    new AndQueryNode([new MatchQueryNode("title", "search searching"), new NotQueryNode(new ExactQueryNode("category", "home")), new RangeQueryNode("year", Gte: 2019)]),
    Sort: [new SortClause("year", Descending: true)],
    Facets: [new FacetRequest("category")],
    Page: new PageRequest(0, 10)));
// Facets![0] is the single category facet requested above.
Console.WriteLine($"query: {results.TotalHits} hits ({string.Join(", ", results.Hits.Select(h => $"{h.DocumentId} {h.Fields["year"]}"))}), "
    + $"categories {string.Join(", ", results.Facets![0].Buckets.Select(b => $"{b.Value}={b.Count}"))}");

// Asks for the two documents nearest the vector under the field's cosine metric; Relevance is
// printed with three decimals.
var nearest = await sdk.Queries.QueryAsync(indexId, new SearchQueryRequest(new KnnQueryNode("embedding", [1f, 0.1f, 0f], K: 2)));
Console.WriteLine($"nearest: {string.Join(", ", nearest.Hits.Select(h => $"{h.DocumentId} {h.Relevance:F3}"))}");

// Only document 3 is removed, and the printed number counts the ids that existed.
Console.WriteLine($"deleted documents: {await sdk.Documents.DeleteAsync(indexId, ["3"])}");
Console.WriteLine($"deleted index: {await sdk.Indexes.DeleteAsync(indexId)}");

/// <summary>
/// Returns the same token for every request.
/// </summary>
internal sealed class FixedTokenProvider(string token) : IDravonixAccessTokenProvider
{
    public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(token);
}
