/*
 * Each test calls the SDK with input just outside a limit and expects a DravonixSdkException with
 * a given code; some then show that the value at the edge is accepted. Rejected does the
 * throw-and-compare, and _sdk talks to the StubServer that xUnit shares across the class.
 */
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Search.Models;

namespace Dravonix.Sdk.Search.Tests;

/// <summary>
/// The clients' own checks, which throw before any request is sent.
/// </summary>
public sealed class SearchGuardTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own SDK, but all of them use one
    /// server.
    /// </summary>
    private readonly IDravonixSearchSdk _sdk = server.CreateSdk();

    /// <summary>
    /// Only Code is compared, so a message's wording can change without breaking these tests.
    /// </summary>
    private static async Task Rejected(string code, Func<Task> call) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<DravonixSdkException>(call)).Code);

    [Fact]
    public async Task Schema_rules()
    {
        Task Create(params IndexFieldDefinition[] fields) => _sdk.Indexes.CreateAsync("schema", new IndexSchema(fields));

        // An id made only of whitespace is refused like an empty one.
        await Rejected("INVALID_REQUEST", () => _sdk.Indexes.CreateAsync(" ", new IndexSchema([new("title", SearchFieldType.FullText)])));
        await Rejected("INVALID_REQUEST", () => Create());
        await Rejected("INVALID_REQUEST", () => Create(new IndexFieldDefinition(" ", SearchFieldType.FullText)));
        // Duplicate names are refused even when the types differ.
        await Rejected("INVALID_REQUEST", () => Create(new("title", SearchFieldType.FullText), new("title", SearchFieldType.Exact)));
        // Dimensions 0 and 4097 fail, and 4096 is accepted further down, so the allowed range ends
        // at 4096.
        await Rejected("INVALID_REQUEST", () => Create(new IndexFieldDefinition("v", SearchFieldType.Vector, Dimensions: 0, Metric: VectorMetric.Cosine)));
        await Rejected("INVALID_REQUEST", () => Create(new IndexFieldDefinition("v", SearchFieldType.Vector, Dimensions: 4097, Metric: VectorMetric.Cosine)));
        // A vector field without a metric is refused, and so is a metric on a non-vector field.
        await Rejected("INVALID_REQUEST", () => Create(new IndexFieldDefinition("v", SearchFieldType.Vector, Dimensions: 3)));
        await Rejected("INVALID_REQUEST", () => Create(new IndexFieldDefinition("n", SearchFieldType.Number, Metric: VectorMetric.Cosine)));

        // Names are compared case-sensitively, so Title and title can coexist beside a
        // 4096-dimension Euclidean vector field.
        var info = await _sdk.Indexes.CreateAsync("schema", new IndexSchema(
            [new("Title", SearchFieldType.FullText), new("title", SearchFieldType.FullText), new("v", SearchFieldType.Vector, Dimensions: 4096, Metric: VectorMetric.Euclidean)]));
        Assert.Equal(3, info.Schema.Fields.Count);
    }

    [Fact]
    public async Task Batch_and_id_list_sizes()
    {
        // Field contents play no part in these size checks.
        var one = new SearchDocument("1", new Dictionary<string, object?>());

        // The index "batch" is never created, so a request that reached the server would give
        // NOT_FOUND; INVALID_REQUEST shows that the client's check fired. Batches of 0 and 1001
        // documents both fail.
        await Rejected("INVALID_REQUEST", () => _sdk.Documents.PutAsync("batch", []));
        await Rejected("INVALID_REQUEST", () => _sdk.Documents.PutAsync("batch", Enumerable.Repeat(one, 1001).ToList()));
        // An empty id list is refused for deletes as well.
        await Rejected("INVALID_REQUEST", () => _sdk.Documents.DeleteAsync("batch", []));
    }

    [Fact]
    public async Task Listing_and_querying_bound_the_last_row()
    {
        // Created so that the calls expected to pass at the end of the test have an index to hit.
        await _sdk.Indexes.CreateAsync("paging", new IndexSchema([new("title", SearchFieldType.FullText)]));
        Task Query(int from, int size) => _sdk.Queries.QueryAsync("paging", new SearchQueryRequest(new MatchQueryNode("title", "x"), Page: new PageRequest(from, size)));

        // Size must lie in 1..100 and from must be at least 0.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => _sdk.Documents.ListAsync("paging", size: 0));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => _sdk.Documents.ListAsync("paging", size: 101));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => _sdk.Documents.ListAsync("paging", from: -1));
        // from + size is capped at 10000: 9950 + 51 = 10001 fails, while 9950 + 50 = 10000 passes.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => _sdk.Documents.ListAsync("paging", from: 9950, size: 51));
        Assert.NotNull(await _sdk.Documents.ListAsync("paging", from: 9950, size: 50));

        // Queries keep the same bounds: a size of 101, a negative from, and 10000 + 20 fail, while
        // 9980 + 20 = 10000 passes.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(0, 101));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(-1, 20));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(10_000, 20));
        // Awaited without an assert, because any throw fails the test.
        await Query(9_980, 20);
    }

    [Fact]
    public async Task Facet_knn_and_hybrid_limits_hold_at_every_depth()
    {
        // Every call carries a title facet, so each one is also checked against the topN bounds;
        // the default of 20 lies inside them.
        Task Query(QueryNode node, int topN = 20) =>
            _sdk.Queries.QueryAsync("limits", new SearchQueryRequest(node, Facets: [new FacetRequest("title", topN)]));
        var match = new MatchQueryNode("title", "x");
        // Five sub-queries are more than a hybrid node allows; the last lines show that this is
        // checked even when the node is nested.
        var fiveWay = new HybridQueryNode([match, match, match, match, match]);

        // topN must lie in 1..100, and knn K in 1..100 likewise; the index "limits" is never
        // created, so these codes come from client checks.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(match, topN: 0));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(match, topN: 101));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(new KnnQueryNode("v", [1f], K: 0)));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(new KnnQueryNode("v", [1f], K: 101)));
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(fiveWay));
        // The oversized hybrid node is still found when nested under Not, Or and And.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(new AndQueryNode([match, new OrQueryNode([new NotQueryNode(fiveWay)])])));
        // A K of 101 nested under Hybrid and Not is caught as well, so the checks walk the whole
        // query tree.
        await Rejected("RESOURCE_LIMIT_EXCEEDED", () => Query(new HybridQueryNode([new NotQueryNode(new KnnQueryNode("v", [1f], K: 101))])));
    }
}
