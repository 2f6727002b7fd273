/*
 * Groups the index, document and query clients behind one entry point.
 */
namespace Dravonix.Sdk.Search;

public interface IDravonixSearchSdk
{
    IDravonixSearchIndexesClient Indexes { get; }
    IDravonixSearchDocumentsClient Documents { get; }
    IDravonixSearchQueriesClient Queries { get; }
}
