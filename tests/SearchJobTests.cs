/*
 * Runs the SDK's index, document and query calls end to end against the StubServer that xUnit
 * shares across this class. Most tests first call CreateBooksAsync, which creates an index named
 * after the calling test and fills it with four books, so tests on the shared server never touch
 * each other's index. The assertions fix the return values: null for missing indexes and
 * documents, false or counts from deletes, per-item put results, and the ranking of boolean, knn
 * and hybrid queries.
 */
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Search.Models;

namespace Dravonix.Sdk.Search.Tests;

public sealed class SearchJobTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// isbn is stored but not retrievable, and embedding takes exactly three numbers; the put and
    /// query tests rely on both.
    /// </summary>
    private static readonly IndexSchema BooksSchema = new(
    [
        new IndexFieldDefinition("title", SearchFieldType.FullText),
        new IndexFieldDefinition("category", SearchFieldType.Exact),
        new IndexFieldDefinition("year", SearchFieldType.Number),
        new IndexFieldDefinition("isbn", SearchFieldType.Exact, Retrievable: false),
        new IndexFieldDefinition("embedding", SearchFieldType.Vector, Dimensions: 3, Metric: VectorMetric.Cosine),
    ]);

    private readonly IDravonixSearchSdk _sdk = server.CreateSdk();

    /// <summary>
    /// CallerMemberName supplies the calling test's name as the index id, for example
    /// Get_and_list_indexes, which keeps each test's index apart.
    /// </summary>
    private async Task<string> CreateBooksAsync([System.Runtime.CompilerServices.CallerMemberName] string indexId = "")
    {
        await _sdk.Indexes.CreateAsync(indexId, BooksSchema);
        await _sdk.Documents.PutAsync(indexId,
        [
            Book("a", "Deep Learning basics", "tech", 2019, [1f, 0f, 0f]),
            Book("b", "Learning to cook", "food", 2021, [0f, 1f, 0f]),
            Book("c", "Deep sea fishing", "tech", 2015, [0.9f, 0.1f, 0f]),
            Book("d", "Gardening", "home", 2022, [0f, 0f, 1f]),
        ]);
        return indexId;
    }

    /// <summary>
    /// Every book gets an isbn derived from its id, such as isbn-a.
    /// </summary>
    private static SearchDocument Book(string id, string title, string category, int year, float[] embedding) =>
        new(id, new Dictionary<string, object?> { ["title"] = title, ["category"] = category, ["year"] = year, ["isbn"] = "isbn-" + id, ["embedding"] = embedding });

    [Fact]
    public async Task Create_returns_the_new_index_and_a_taken_id_is_refused()
    {
        var info = await _sdk.Indexes.CreateAsync("created", BooksSchema);

        // A new index reports ready with zero documents, and its schema comes back equal field for
        // field.
        Assert.Equal(("created", "ready", 0L), (info.IndexId, info.Status, info.DocumentCount));
        Assert.Equal(BooksSchema.Fields, info.Schema.Fields);
        var taken = await Assert.ThrowsAsync<DravonixSdkException>(() => _sdk.Indexes.CreateAsync("created", BooksSchema));
        Assert.Equal("ALREADY_EXISTS", taken.Code);
    }

    [Fact]
    public async Task Get_and_list_indexes()
    {
        var indexId = await CreateBooksAsync();

        Assert.Equal(4, (await _sdk.Indexes.GetAsync(indexId))!.DocumentCount);
        // A missing index gives null, not an exception.
        Assert.Null(await _sdk.Indexes.GetAsync("missing"));
        Assert.Contains(await _sdk.Indexes.ListAsync(), index => index.IndexId == indexId);
    }

    [Fact]
    public async Task Delete_index_is_false_when_missing()
    {
        var indexId = await CreateBooksAsync();

        Assert.True(await _sdk.Indexes.DeleteAsync(indexId));
        // The second delete finds nothing and returns false instead of throwing.
        Assert.False(await _sdk.Indexes.DeleteAsync(indexId));
        Assert.Null(await _sdk.Indexes.GetAsync(indexId));
    }

    [Fact]
    public async Task Put_documents_reports_each_refused_item()
    {
        var indexId = await CreateBooksAsync();

        var result = await _sdk.Documents.PutAsync(indexId,
        [
            Book("e", "Poetry", "art", 2020, [0f, 0f, 1f]),
            Book("f", "Short vector", "art", 2020, [1f]),
        ]);

        // f's one-number embedding breaks the three-dimension rule while e lands, so the index
        // holds 4 + 1 = 5 documents afterwards.
        Assert.Equal((2, 1, 1), (result.Total, result.Succeeded, result.Failed));
        Assert.Equal(["e", "f"], result.Items.Select(item => item.DocumentId));
        Assert.NotNull(Assert.Single(result.Items, item => !item.Success).Error);
        Assert.Equal(5, (await _sdk.Indexes.GetAsync(indexId))!.DocumentCount);
    }

    [Fact]
    public async Task Get_document_and_list_a_page()
    {
        var indexId = await CreateBooksAsync();

        // Field values are deserialized into object, which holds a JsonElement rather than a
        // string, hence the ToString.
        Assert.Equal("Learning to cook", (await _sdk.Documents.GetAsync(indexId, "b"))!.Fields["title"]!.ToString());
        Assert.Null(await _sdk.Documents.GetAsync(indexId, "missing"));
        // Skipping one of a..d and taking two gives b and c, while TotalCount still counts all 4.
        var page = await _sdk.Documents.ListAsync(indexId, from: 1, size: 2);
        Assert.Equal(4, page!.TotalCount);
        Assert.Equal(["b", "c"], page.Documents.Select(document => document.Id));
        Assert.Null(await _sdk.Documents.ListAsync("missing"));
    }

    [Fact]
    public async Task Delete_documents_counts_those_that_existed()
    {
        var indexId = await CreateBooksAsync();

        // The unknown id is skipped, so 2 of the 3 ids are counted.
        Assert.Equal(2, await _sdk.Documents.DeleteAsync(indexId, ["a", "b", "missing"]));
        Assert.Null(await _sdk.Documents.GetAsync(indexId, "a"));
    }

    [Fact]
    public async Task Query_with_a_boolean_tree_sort_facets_and_page()
    {
        var indexId = await CreateBooksAsync();

        // Trace: the Or keeps a, b and c (title words deep or learning in any case, or category
        // tech), the range 2016 <= year < 2022 keeps a (2019) and b (2021), and Not home removes
        // neither. That gives 2 hits, sorted b then a, and the one-row page returns b.
        var results = await _sdk.Queries.QueryAsync(indexId, new SearchQueryRequest(
            new AndQueryNode(
            [
                new OrQueryNode([new MatchQueryNode("title", "deep LEARNING"), new ExactQueryNode("category", "tech")]),
                new RangeQueryNode("year", Gte: 2016, Lt: 2022),
                new NotQueryNode(new ExactQueryNode("category", "home")),
            ]),
            Sort: [new SortClause("year", Descending: true)],
            Facets: [new FacetRequest("category")],
            Page: new PageRequest(0, 1),
            RetrievableFields: ["title", "isbn"]));

        Assert.Equal(2, results.TotalHits);
        var hit = Assert.Single(results.Hits);
        Assert.Equal("b", hit.DocumentId);
        // isbn was asked for but is not retrievable, so only title comes back.
        Assert.Equal(["title"], hit.Fields.Keys);
        // Facets count every hit, not just the page: a gives tech and b gives food, and buckets
        // with equal counts are ordered by value.
        Assert.Equal([("food", 1L), ("tech", 1L)], Assert.Single(results.Facets!).Buckets.Select(bucket => (bucket.Value, bucket.Count)));
    }

    [Fact]
    public async Task Knn_and_hybrid_queries_rank_by_the_vectors()
    {
        var indexId = await CreateBooksAsync();

        // Cosine to [1,0,0]: a scores 1, c about 0.994, and b and d score 0, so K = 2 keeps a then
        // c.
        var knn = await _sdk.Queries.QueryAsync(indexId, new SearchQueryRequest(new KnnQueryNode("embedding", [1f, 0f, 0f], K: 2)));
        Assert.Equal(["a", "c"], knn.Hits.Select(hit => hit.DocumentId));

        // Weighted reciprocal rank, weight / (60 + rank): the knn query on [0,1,0] ranks b then c,
        // giving 3/61 and 3/62, and the word deep ranks a then c, giving 1/61 and 1/62. c sums to
        // about 0.0645, ahead of b at 0.0492 and a at 0.0164.
        var hybrid = await _sdk.Queries.QueryAsync(indexId, new SearchQueryRequest(new HybridQueryNode(
            [new KnnQueryNode("embedding", [0f, 1f, 0f], K: 2), new MatchQueryNode("title", "deep")],
            Weights: [3, 1])));
        Assert.Equal(["c", "b", "a"], hybrid.Hits.Select(hit => hit.DocumentId));

        // Only known fusion names are accepted, and max is not one of them.
        var fusion = await Assert.ThrowsAsync<DravonixSdkException>(() => _sdk.Queries.QueryAsync(indexId,
            new SearchQueryRequest(new HybridQueryNode([new MatchQueryNode("title", "deep")], Fusion: "max"))));
        Assert.Equal("INVALID_REQUEST", fusion.Code);
    }
}
