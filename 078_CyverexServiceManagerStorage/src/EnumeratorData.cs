/*
 * Plain mutable struct grouping a skip count, an archive id and a page reader.
 */
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;

namespace Cyverex.ServiceManager.Storage;

public struct EnumeratorData
{
    public int Skip;
    public string ArchiveId;
    public OnePageSearchResultReader Reader;
}
