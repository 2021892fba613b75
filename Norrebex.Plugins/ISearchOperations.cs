/*
 * Runs a text query and yields core SearchResult values.
 */
using System.Collections.Generic;
using Norrebex.Core.Services;

namespace Norrebex.Plugins;

public interface ISearchOperations
{
    IEnumerable<SearchResult> Search(string query);
}
