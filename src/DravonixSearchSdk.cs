/*
 * Client-side SDK for a search service. A root object lazily builds three clients that share one
 * transport: one for indexes, one for documents and one for queries. Each client method checks its
 * arguments through SearchGuard first, so invalid input throws DravonixSdkException before any
 * request is built. It then sends one request, with the index and document ids escaped into the
 * path. Lookups and deletes turn a NOT_FOUND error into null or false, while other errors reach
 * the caller. Query bounds are checked recursively over the whole query tree.
 */
using System.Runtime.CompilerServices;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;
using Dravonix.Sdk.Search.Models;

namespace Dravonix.Sdk.Search;

public sealed partial class DravonixSearchSdk : IDravonixSearchSdk
{
    /// <summary>
    /// All three clients receive the same transport, and each Lazy defers building its client until
    /// first use, so a client that is never accessed is never constructed.
    /// </summary>
    public DravonixSearchSdk(IDravonixTransport transport)
        : this(
            transport,
            new Lazy<IDravonixSearchIndexesClient>(() => new DravonixSearchIndexesClient(transport)),
            new Lazy<IDravonixSearchDocumentsClient>(() => new DravonixSearchDocumentsClient(transport)),
            new Lazy<IDravonixSearchQueriesClient>(() => new DravonixSearchQueriesClient(transport)))
    {
        ArgumentNullException.ThrowIfNull(transport);
    }
}

/// <summary>
/// Index lifecycle calls; the class holds only the transport, so no state carries over between
/// calls.
/// </summary>
public sealed class DravonixSearchIndexesClient : IDravonixSearchIndexesClient
{
    private readonly IDravonixTransport _transport;

    public DravonixSearchIndexesClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task<IndexInfo> CreateAsync(
        string indexId,
        IndexSchema schema,
        CancellationToken cancellationToken = default)
    {
        // The order of checks decides which error surfaces: a blank id is reported before a null
        // schema, and a null schema before any problem in the schema's content.
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        ArgumentNullException.ThrowIfNull(schema);
        SearchGuard.ValidateSchema(schema);

        // Only the id and the field list are sent in the body.
        return _transport.SendAsync<IndexInfo>(new DravonixSdkRequest
        {
            Method = "POST",
            Path = "v1/search/indexes",
            Body = new { indexId, fields = schema.Fields }
        }, cancellationToken);
    }

    public async Task<IndexInfo?> GetAsync(string indexId, CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        try
        {
            // The id is escaped so characters such as '/' or spaces stay inside a single path
            // segment.
            return await _transport.SendAsync<IndexInfo>(new DravonixSdkRequest
            {
                Method = "GET",
                Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}"
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (DravonixSdkException exception) when (exception.Code == "NOT_FOUND")
        {
            // Only NOT_FOUND becomes null; every other DravonixSdkException, and any other
            // exception, reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Sends no query parameters, and the list is returned as the transport deserializes it.
    /// </summary>
    public Task<IReadOnlyList<IndexInfo>> ListAsync(CancellationToken cancellationToken = default)
    {
        return _transport.SendAsync<IReadOnlyList<IndexInfo>>(new DravonixSdkRequest
        {
            Method = "GET",
            Path = "v1/search/indexes"
        }, cancellationToken);
    }

    public async Task<bool> DeleteAsync(string indexId, CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        try
        {
            await _transport.SendAsync(new DravonixSdkRequest
            {
                Method = "DELETE",
                Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}"
            }, cancellationToken).ConfigureAwait(false);
            // Reached only when the send completes without throwing.
            return true;
        }
        catch (DravonixSdkException exception) when (exception.Code == "NOT_FOUND")
        {
            // An index that is already absent yields false rather than an error, so deleting the
            // same id twice does not throw.
            return false;
        }
    }
}

public sealed class DravonixSearchDocumentsClient : IDravonixSearchDocumentsClient
{
    /// <summary>
    /// Upper bound on documents per PutAsync call: 1,000 passes and 1,001 throws INVALID_REQUEST.
    /// </summary>
    private const int MaxBatchDocuments = 1000;

    private readonly IDravonixTransport _transport;

    public DravonixSearchDocumentsClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task<PutDocumentsResult> PutAsync(
        string indexId,
        IReadOnlyList<SearchDocument> documents,
        CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        ArgumentNullException.ThrowIfNull(documents);
        // An empty batch is rejected before the size ceiling is checked.
        if (documents.Count == 0)
        {
            throw new DravonixSdkException("INVALID_REQUEST", "At least one document is required.");
        }
        if (documents.Count > MaxBatchDocuments)
        {
            throw new DravonixSdkException("INVALID_REQUEST", $"Batch ingest is bounded to {MaxBatchDocuments} documents per call.");
        }

        // Each document is reduced to its Id and Fields for the body.
        return _transport.SendAsync<PutDocumentsResult>(new DravonixSdkRequest
        {
            Method = "POST",
            Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}/documents",
            Body = new { documents = documents.Select(d => new { id = d.Id, fields = d.Fields }) }
        }, cancellationToken);
    }

    public async Task<long> DeleteAsync(
        string indexId,
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        ArgumentNullException.ThrowIfNull(documentIds);
        // An empty id list throws rather than sending a request.
        if (documentIds.Count == 0)
        {
            throw new DravonixSdkException("INVALID_REQUEST", "At least one document id is required.");
        }

        var result = await _transport.SendAsync<DeleteDocumentsResult>(new DravonixSdkRequest
        {
            Method = "DELETE",
            Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}/documents",
            Body = new { documentIds }
        }, cancellationToken).ConfigureAwait(false);

        // Returns the Removed count from the response, not the number of ids passed in.
        return result.Removed;
    }

    public async Task<SearchDocumentData?> GetAsync(
        string indexId,
        string documentId,
        CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        // Both ids must be non-blank; below, each is escaped separately into its own path segment.
        SearchGuard.EnsureIdentifier(documentId, nameof(documentId));
        try
        {
            return await _transport.SendAsync<SearchDocumentData>(new DravonixSdkRequest
            {
                Method = "GET",
                Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}/documents/{Uri.EscapeDataString(documentId)}"
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (DravonixSdkException exception) when (exception.Code == "NOT_FOUND")
        {
            return null;
        }
    }

    public async Task<SearchDocumentPage?> ListAsync(
        string indexId,
        int from = 0,
        int size = 20,
        CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        // These checks run outside the try, so a RESOURCE_LIMIT_EXCEEDED thrown here is never
        // mapped to null.
        SearchGuard.ValidateEnumerationBounds(from, size);

        try
        {
            // The invariant culture formats the numbers the same way whatever the thread's culture
            // is.
            return await _transport.SendAsync<SearchDocumentPage>(new DravonixSdkRequest
            {
                Method = "GET",
                Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}/documents",
                Query = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["from"] = from.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["size"] = size.ToString(System.Globalization.CultureInfo.InvariantCulture)
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (DravonixSdkException exception) when (exception.Code == "NOT_FOUND")
        {
            // A missing index gives null rather than an empty page.
            return null;
        }
    }
}

public sealed class DravonixSearchQueriesClient : IDravonixSearchQueriesClient
{
    private readonly IDravonixTransport _transport;

    public DravonixSearchQueriesClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task<SearchResults> QueryAsync(
        string indexId,
        SearchQueryRequest query,
        CancellationToken cancellationToken = default)
    {
        SearchGuard.EnsureIdentifier(indexId, nameof(indexId));
        ArgumentNullException.ThrowIfNull(query);
        // The whole query tree is bounds-checked locally, and the request object is then passed as
        // the body unchanged.
        SearchGuard.ValidateQueryBounds(query);

        return _transport.SendAsync<SearchResults>(new DravonixSdkRequest
        {
            Method = "POST",
            Path = $"v1/search/indexes/{Uri.EscapeDataString(indexId)}/query",
            Body = query
        }, cancellationToken);
    }
}

/// <summary>
/// Client-side limits checked before any request is sent; each violation throws
/// DravonixSdkException with INVALID_REQUEST or RESOURCE_LIMIT_EXCEEDED.
/// </summary>
internal static class SearchGuard
{
    /// <summary>
    /// Ceiling for one page, shared by document listing and querying.
    /// </summary>
    public const int MaxPageSize = 100;
    /// <summary>
    /// Limit on from + size, so rows past position 10,000 cannot be paged to.
    /// </summary>
    public const int MaxResultWindow = 10_000;
    public const int MaxFacetTopN = 100;
    public const int MaxKnnK = 100;
    public const int MaxVectorDimensions = 4096;

    /// <summary>
    /// Whitespace-only strings fail just like null or empty ones; the trimmed value is returned,
    /// and paramName is filled from the caller's argument expression.
    /// </summary>
    public static string EnsureIdentifier(string value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new DravonixSdkException("INVALID_REQUEST", "A search identifier is required and cannot be blank.");
        }

        return value.Trim();
    }

    public static void ValidateSchema(IndexSchema schema)
    {
        if (schema.Fields is null || schema.Fields.Count == 0)
        {
            throw new DravonixSdkException("INVALID_REQUEST", "An index schema must declare at least one field.");
        }

        // Ordinal comparison makes names case-sensitive, so 'Title' and 'title' count as two
        // distinct fields.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in schema.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Name))
            {
                throw new DravonixSdkException("INVALID_REQUEST", "Every index field must declare a name.");
            }
            if (!names.Add(field.Name))
            {
                throw new DravonixSdkException("INVALID_REQUEST", $"Duplicate field name '{field.Name}' in schema.");
            }

            // Vector fields need Dimensions in 1..4096 and a Metric: 4096 passes and 4097 throws,
            // and the first failing check decides the message.
            if (field.Type == SearchFieldType.Vector)
            {
                if (field.Dimensions is null || field.Dimensions <= 0)
                {
                    throw new DravonixSdkException("INVALID_REQUEST", $"Vector field '{field.Name}' must declare a positive Dimensions.");
                }
                if (field.Dimensions > MaxVectorDimensions)
                {
                    throw new DravonixSdkException(
                        "INVALID_REQUEST",
                        $"Vector field '{field.Name}' declares {field.Dimensions} dimensions; the ceiling is {MaxVectorDimensions}.");
                }
                if (field.Metric is null)
                {
                    throw new DravonixSdkException("INVALID_REQUEST", $"Vector field '{field.Name}' must declare a Metric.");
                }
            }
            else if (field.Dimensions is not null || field.Metric is not null)
            {
                // Any non-vector field that carries Dimensions or Metric throws, which keeps those
                // settings exclusive to vector fields.
                throw new DravonixSdkException("INVALID_REQUEST", $"Non-vector field '{field.Name}' must not declare Dimensions or Metric.");
            }
        }
    }

    /// <summary>
    /// Size is checked first, then from, then the window; from 9,990 with size 20 sums to 10,010
    /// and throws.
    /// </summary>
    public static void ValidateEnumerationBounds(int from, int size)
    {
        if (size < 1 || size > MaxPageSize)
        {
            throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", $"Page size must be between 1 and {MaxPageSize}.");
        }
        if (from < 0)
        {
            throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", "page.from must not be negative.");
        }
        if (from + size > MaxResultWindow)
        {
            throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", $"page.from + page.size must not exceed {MaxResultWindow}.");
        }
    }

    public static void ValidateQueryBounds(SearchQueryRequest query)
    {
        // A missing Page is treated as from 0 with size 20, matching the ListAsync defaults.
        var page = query.Page ?? new PageRequest(0, 20);
        if (page.Size < 1 || page.Size > MaxPageSize)
        {
            throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", $"Page size must be between 1 and {MaxPageSize}.");
        }
        // As in listing, the last row reached is bounded: from 9,980 with size 20 ends at 10,000
        // and passes, while from 10,000 is rejected with any size.
        if (page.From < 0 || page.From > MaxResultWindow - page.Size)
        {
            throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", "Deep pagination is not supported; page.from is bounded.");
        }

        // Null Facets skip this check; each facet that is present must ask for 1 to 100 values.
        if (query.Facets is not null)
        {
            foreach (var facet in query.Facets)
            {
                if (facet.TopN < 1 || facet.TopN > MaxFacetTopN)
                {
                    throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", $"Facet topN must be between 1 and {MaxFacetTopN}.");
                }
            }
        }

        // A null root query is accepted, and nothing is checked for it.
        ValidateNodeBounds(query.Query);
    }

    /// <summary>
    /// Walks the query tree depth-first; null and any node type other than the five handled here
    /// pass without checks.
    /// </summary>
    private static void ValidateNodeBounds(QueryNode? node)
    {
        if (node is KnnQueryNode knn)
        {
            if (knn.K < 1 || knn.K > MaxKnnK)
            {
                throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", $"Vector query k must be between 1 and {MaxKnnK}.");
            }
            // k-NN nodes are treated as leaves, so checking stops after k.
            return;
        }

        if (node is HybridQueryNode hybrid)
        {
            // The child count is checked before any child is visited, so five sub-queries throw
            // even if each one is valid on its own.
            if (hybrid.Queries.Count > 4)
            {
                throw new DravonixSdkException("RESOURCE_LIMIT_EXCEEDED", "Hybrid query supports at most 4 sub-queries.");
            }
            foreach (var child in hybrid.Queries)
            {
                ValidateNodeBounds(child);
            }
            return;
        }

        // And and Or nodes may hold any number of clauses; only the k-NN and hybrid nodes nested
        // inside them are limited.
        if (node is AndQueryNode andNode)
        {
            foreach (var child in andNode.Clauses)
            {
                ValidateNodeBounds(child);
            }
            return;
        }

        if (node is OrQueryNode orNode)
        {
            foreach (var child in orNode.Clauses)
            {
                ValidateNodeBounds(child);
            }
            return;
        }

        if (node is NotQueryNode negation)
        {
            // Negation adds no limit of its own and only checks its single clause.
            ValidateNodeBounds(negation.Clause);
        }
    }
}
