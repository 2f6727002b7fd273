/*
 * Implements the SDK by holding each client behind a Lazy, so a client is built only when its
 * property is first read. Later reads reuse that same instance.
 */
using System.Diagnostics.CodeAnalysis;
using Dravonix.Sdk.Core.Transport;
using Dravonix.Sdk.Search.Models;

namespace Dravonix.Sdk.Search;

[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Used by DravonixSearchSdk.")]
public sealed partial class DravonixSearchSdk(
    IDravonixTransport transport,
    Lazy<IDravonixSearchIndexesClient> indexesLazy,
    Lazy<IDravonixSearchDocumentsClient> documentsLazy,
    Lazy<IDravonixSearchQueriesClient> queriesLazy) : IDravonixSearchSdk
{
    public IDravonixSearchIndexesClient Indexes => indexesLazy.Value;
    public IDravonixSearchDocumentsClient Documents => documentsLazy.Value;
    public IDravonixSearchQueriesClient Queries => queriesLazy.Value;
}
