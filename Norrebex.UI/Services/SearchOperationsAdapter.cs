using Norrebex.Core.Services;
using Norrebex.Plugins;

namespace Norrebex.UI.Services;

/// <summary>
/// The search a plugin is handed: the program's own search over main and archive.
/// </summary>
internal sealed class SearchOperationsAdapter(SearchService search) : ISearchOperations
{
    public IEnumerable<SearchResult> Search(string query) => search.Search(query);
}
