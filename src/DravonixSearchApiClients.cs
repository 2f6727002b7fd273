/*
 * Declares the async contracts for writing, removing and reading documents, for managing indexes,
 * and for running queries. Every operation except listing indexes is scoped by an index id string.
 * Each one accepts an optional cancellation token that defaults to none.
 */
using Dravonix.Sdk.Search.Models;

namespace Dravonix.Sdk.Search;

public interface IDravonixSearchDocumentsClient
{
    Task<PutDocumentsResult> PutAsync(
        string indexId,
        IReadOnlyList<SearchDocument> documents,
        CancellationToken cancellationToken = default);

    Task<long> DeleteAsync(
        string indexId,
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default);

    Task<SearchDocumentData?> GetAsync(
        string indexId,
        string documentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paging defaults to from 0 and size 20 when the caller leaves both out.
    /// </summary>
    Task<SearchDocumentPage?> ListAsync(
        string indexId,
        int from = 0,
        int size = 20,
        CancellationToken cancellationToken = default);
}

public interface IDravonixSearchIndexesClient
{
    Task<IndexInfo> CreateAsync(
        string indexId,
        IndexSchema schema,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike CreateAsync, this returns a nullable IndexInfo.
    /// </summary>
    Task<IndexInfo?> GetAsync(string indexId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<IndexInfo>> ListAsync(CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string indexId, CancellationToken cancellationToken = default);
}

public interface IDravonixSearchQueriesClient
{
    Task<SearchResults> QueryAsync(
        string indexId,
        SearchQueryRequest query,
        CancellationToken cancellationToken = default);
}
