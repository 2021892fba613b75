using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>
/// Storage for links between projects, looked up by source or by target.
/// </summary>
public interface ILinkRepository
{
    /// <summary>
    /// Pass a transaction to make the insert part of a larger unit of work; null leaves it outside
    /// any transaction.
    /// </summary>
    int Add(string kind, string sourceType, int sourceId, string sourceLabel, int targetProjectId, SqliteTransaction? transaction = null);
    IReadOnlyList<Models.Link> GetBySource(int sourceId);
    IReadOnlyList<Models.Link> GetBySourceProject(int projectId);
    IReadOnlyList<Models.Link> GetByTarget(int projectId);
    IReadOnlyList<Models.Link> GetByTargets(IReadOnlyCollection<int> projectIds);
    /// <summary>
    /// Returns the number of links removed, which is zero when the project has none.
    /// </summary>
    int DeleteByTarget(int projectId);
}
