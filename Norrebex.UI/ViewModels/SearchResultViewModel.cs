using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.UI.ViewModels;

/// <summary>
/// One hit of the project search (a project, a task or a folder) and what a click on it opens.
/// </summary>
public sealed class SearchResultViewModel(SearchResult result)
{
    public SearchResult Result { get; } = result;
    public string Name => Result.Name;
    public NorrebexStatus Status => Result.Status;
    public bool IsArchived => Result.IsArchived;
    /// <summary>The project to open: the hit itself, or the project of a task or folder.</summary>
    public int ProjectId => Result.EntityType == "project" ? Result.EntityId : Result.ProjectId ?? 0;
    /// <summary>The task to open in that project, for a task hit.</summary>
    public int? TaskId => Result.EntityType == "task" ? Result.EntityId : Result.ParentTaskId;
}
