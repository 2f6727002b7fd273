// Stand-in for the search service, which cannot be had on these machines: a minimal API that
// holds its indexes and documents in memory and answers the requests that the SDK sends.
// Started with the setting AccessToken, it refuses every request without that bearer token.
using System.Text.Json;
using System.Text.RegularExpressions;
using Dravonix.Sdk.Search.Models;
using Microsoft.AspNetCore.Mvc;

var app = WebApplication.CreateBuilder(args).Build();
var indexes = new SortedDictionary<string, StubIndex>(StringComparer.Ordinal);

app.Use(async (context, next) =>
{
    var token = app.Configuration["AccessToken"];
    if (!string.IsNullOrEmpty(token) && context.Request.Headers.Authorization != $"Bearer {token}")
    {
        await Error(401, "UNAUTHENTICATED", "A valid bearer token is required.").ExecuteAsync(context);
        return;
    }
    await next(context);
});

var api = app.MapGroup("v1/search/indexes");
api.MapPost("", (CreateIndexBody body) =>
{
    lock (indexes)
    {
        var index = new StubIndex(body.IndexId, new IndexSchema(body.Fields));
        return indexes.TryAdd(body.IndexId, index)
            ? Results.Ok(index.Info)
            : Error(409, "ALREADY_EXISTS", $"Index '{body.IndexId}' already exists.");
    }
});
api.MapGet("", () =>
{
    lock (indexes)
    {
        return Results.Ok(indexes.Values.Select(index => index.Info).ToList());
    }
});
api.MapGet("{id}", (string id) => WithIndex(id, index => Results.Ok(index.Info)));
api.MapDelete("{id}", (string id) => WithIndex(id, index =>
{
    indexes.Remove(id);
    return Results.NoContent();
}));
api.MapPost("{id}/documents", (string id, PutDocumentsBody body) => WithIndex(id, index =>
{
    var items = body.Documents.Select(index.Put).ToList();
    var succeeded = items.Count(item => item.Success);
    return Results.Ok(new PutDocumentsResult(items.Count, succeeded, items.Count - succeeded, items));
}));
api.MapDelete("{id}/documents", (string id, [FromBody] DeleteDocumentsBody body) => WithIndex(id, index =>
{
    var removed = body.DocumentIds.Count(documentId => index.Documents.Remove(documentId));
    index.UpdatedAt = DateTimeOffset.UtcNow;
    return Results.Ok(new DeleteDocumentsResult(removed));
}));
api.MapGet("{id}/documents/{documentId}", (string id, string documentId) => WithIndex(id, index =>
    index.Documents.TryGetValue(documentId, out var document)
        ? Results.Ok(new SearchDocumentData(document.Id, document.Fields))
        : Error(404, "NOT_FOUND", $"Document '{documentId}' does not exist.")));
api.MapGet("{id}/documents", (string id, int from = 0, int size = 20) => WithIndex(id, index =>
    Results.Ok(new SearchDocumentPage(index.Documents.Count, from, size, index.Documents.Values.Skip(from).Take(size).ToList()))));
api.MapPost("{id}/query", (string id, SearchQueryRequest query) => WithIndex(id, index =>
{
    try
    {
        return Results.Ok(index.Query(query));
    }
    catch (ArgumentException exception)
    {
        return Error(400, "INVALID_REQUEST", exception.Message);
    }
}));

app.Run();

IResult WithIndex(string id, Func<StubIndex, IResult> action)
{
    lock (indexes)
    {
        return indexes.TryGetValue(id, out var index) ? action(index) : Error(404, "NOT_FOUND", $"Index '{id}' does not exist.");
    }
}

static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

public partial class Program;

internal sealed record CreateIndexBody(string IndexId, IReadOnlyList<IndexFieldDefinition> Fields);

internal sealed record PutDocumentsBody(IReadOnlyList<SearchDocument> Documents);

internal sealed record DeleteDocumentsBody(IReadOnlyList<string> DocumentIds);

internal sealed class StubIndex(string id, IndexSchema schema)
{
    private readonly DateTimeOffset _createdAt = DateTimeOffset.UtcNow;

    public SortedDictionary<string, SearchDocument> Documents { get; } = new(StringComparer.Ordinal);

    public DateTimeOffset? UpdatedAt { get; set; }

    public IndexInfo Info => new(id, schema, "ready", Documents.Count, _createdAt, UpdatedAt);

    /// <summary>
    /// Each document is checked alone: one that fails leaves the others of its batch to land.
    /// </summary>
    public PutDocumentItemResult Put(SearchDocument document)
    {
        foreach (var (name, value) in document.Fields)
        {
            var field = Field(name);
            if (field is null)
            {
                return new PutDocumentItemResult(document.Id, false, $"Field '{name}' is not declared in the schema.");
            }
            if (field.Type == SearchFieldType.Vector
                && (value is not JsonElement { ValueKind: JsonValueKind.Array } vector || vector.GetArrayLength() != field.Dimensions))
            {
                return new PutDocumentItemResult(document.Id, false, $"Vector field '{name}' must hold {field.Dimensions} numbers.");
            }
        }
        Documents[document.Id] = document;
        UpdatedAt = DateTimeOffset.UtcNow;
        return new PutDocumentItemResult(document.Id, true);
    }

    public SearchResults Query(SearchQueryRequest request)
    {
        var matches = Evaluate(request.Query);
        var ordered = matches.OrderBy(_ => 0);
        foreach (var clause in request.Sort ?? [])
        {
            var comparer = Comparer<JsonElement?>.Create((a, b) =>
                a is { } x && b is { } y ? Compare(clause.Field, x, y) : (a is null).CompareTo(b is null));
            ordered = clause.Descending
                ? ordered.ThenByDescending(match => Value(match.Key, clause.Field), comparer)
                : ordered.ThenBy(match => Value(match.Key, clause.Field), comparer);
        }
        var hits = ordered.ThenByDescending(match => match.Value).ThenBy(match => match.Key, StringComparer.Ordinal).ToList();

        var facets = request.Facets?.Select(facet => new FacetResult(facet.Field, hits
            .Select(match => Value(match.Key, facet.Field)).OfType<JsonElement>()
            .GroupBy(value => value.ToString())
            .Select(group => new FacetBucket(group.Key, group.Count()))
            .OrderByDescending(bucket => bucket.Count).ThenBy(bucket => bucket.Value, StringComparer.Ordinal)
            .Take(facet.TopN).ToList())).ToList();

        var page = request.Page ?? new PageRequest();
        return new SearchResults(matches.Count, hits.Skip(page.From).Take(page.Size).Select(match => new SearchHit(
            match.Key,
            match.Value,
            Documents[match.Key].Fields
                .Where(f => Field(f.Key)?.Retrievable != false && (request.RetrievableFields?.Contains(f.Key) ?? true))
                .ToDictionary())).ToList(), facets);
    }

    /// <summary>
    /// Maps each matching document's id to its relevance.
    /// </summary>
    private Dictionary<string, double> Evaluate(QueryNode node) => node switch
    {
        MatchQueryNode match => Score(match.Field, value =>
            Words(value.ToString()).Intersect(Words(match.Text)).Count() is > 0 and var count ? count : null),
        ExactQueryNode exact => Score(exact.Field, value =>
            exact.Value is JsonElement wanted && JsonElement.DeepEquals(value, wanted) ? 1 : null),
        RangeQueryNode range => Score(range.Field, value =>
            (range.Gte is not JsonElement gte || Compare(range.Field, value, gte) >= 0)
            && (range.Lt is not JsonElement lt || Compare(range.Field, value, lt) < 0) ? 1 : null),
        KnnQueryNode knn => Score(knn.Field, value => value.ValueKind == JsonValueKind.Array ? Similarity(knn, value) : null)
            .OrderByDescending(match => match.Value).Take(knn.K).ToDictionary(),
        HybridQueryNode hybrid => Fuse(hybrid),
        AndQueryNode and => and.Clauses.Select(Evaluate).Aggregate(
            All(),
            (all, next) => all.Where(match => next.ContainsKey(match.Key)).ToDictionary(match => match.Key, match => match.Value + next[match.Key])),
        OrQueryNode or => or.Clauses.Select(Evaluate).SelectMany(matches => matches)
            .GroupBy(match => match.Key).ToDictionary(group => group.Key, group => group.Sum(match => match.Value)),
        NotQueryNode not => All().ExceptBy(Evaluate(not.Clause).Keys, match => match.Key).ToDictionary(),
        _ => throw new ArgumentException($"Unsupported query node {node.GetType().Name}."),
    };

    /// <summary>
    /// Reciprocal rank fusion: each sub-query adds weight / (60 + rank) for every document it ranks.
    /// </summary>
    private Dictionary<string, double> Fuse(HybridQueryNode hybrid)
    {
        if (hybrid.Fusion != "reciprocalRank")
        {
            throw new ArgumentException($"Unsupported fusion '{hybrid.Fusion}'.");
        }
        var fused = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var i = 0; i < hybrid.Queries.Count; i++)
        {
            var weight = hybrid.Weights is { } weights && i < weights.Count ? weights[i] : 1;
            var ranked = Evaluate(hybrid.Queries[i]).OrderByDescending(match => match.Value).ThenBy(match => match.Key, StringComparer.Ordinal);
            var rank = 0;
            foreach (var match in ranked)
            {
                fused[match.Key] = fused.GetValueOrDefault(match.Key) + weight / (60 + ++rank);
            }
        }
        return fused;
    }

    private Dictionary<string, double> All() => Documents.Keys.ToDictionary(key => key, _ => 0d);

    private Dictionary<string, double> Score(string field, Func<JsonElement, double?> score) =>
        Documents.Keys
            .Select(key => (key, relevance: Value(key, field) is { } value ? score(value) : null))
            .Where(match => match.relevance is not null)
            .ToDictionary(match => match.key, match => match.relevance!.Value);

    /// <summary>
    /// Nearer vectors score higher under every metric.
    /// </summary>
    private double Similarity(KnnQueryNode knn, JsonElement value)
    {
        var vector = value.EnumerateArray().Select(number => number.GetDouble()).ToArray();
        var dot = vector.Zip(knn.Vector, (a, b) => a * b).Sum();
        return Field(knn.Field)?.Metric switch
        {
            VectorMetric.DotProduct => dot,
            VectorMetric.Euclidean => 1 / (1 + Math.Sqrt(vector.Zip(knn.Vector, (a, b) => (a - b) * (a - b)).Sum())),
            _ => dot / Math.Sqrt(vector.Sum(a => a * a) * knn.Vector.Sum(b => (double)b * b)),
        };
    }

    private int Compare(string field, JsonElement a, JsonElement b) => Field(field)?.Type switch
    {
        SearchFieldType.Number => a.GetDouble().CompareTo(b.GetDouble()),
        SearchFieldType.Date => a.GetDateTimeOffset().CompareTo(b.GetDateTimeOffset()),
        _ => string.CompareOrdinal(a.ToString(), b.ToString()),
    };

    private JsonElement? Value(string documentId, string field) =>
        Documents[documentId].Fields.TryGetValue(field, out var value) && value is JsonElement { ValueKind: not JsonValueKind.Null } element ? element : null;

    private IndexFieldDefinition? Field(string name) => schema.Fields.FirstOrDefault(field => field.Name == name);

    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(word => word.Value).ToHashSet();
}
