using System.Collections.ObjectModel;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.Views;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.UI.ViewModels;

/// <summary>
/// A task as its project shows it: the stored row, its subtree and its attachments, with the
/// status rolled up from its children (a card's from its DoD steps).
/// </summary>
public sealed class TaskViewModel
{
    private readonly ProjectService _projects;

    public TaskViewModel(Task task, ProjectService projects)
    {
        _projects = projects;
        Load(task);
    }

    public Task Task { get; private set; } = null!;
    public int Id => Task.Id;
    /// <summary>The project the task is shown in.</summary>
    public int ProjectId => Task.ProjectId;
    public int? ParentTaskId => Task.ParentTaskId;
    public string Name => Task.Name;
    public string? Description => Task.Description;
    public string? Notes => Task.Notes;
    public DateTime CreatedDate => Task.CreatedDate;
    public DateTime LastUpdate => Task.LastUpdate;
    public int? DisplayOrder => Task.DisplayOrder;
    public TaskType TaskType => Task.TaskType;
    /// <summary>The task's own stored status.</summary>
    public NorrebexStatus Status => Task.Status;
    /// <summary>The status the task shows: its own, or the one its children or steps give it.</summary>
    public NorrebexStatus RollupStatus { get; private set; }
    public NorrebexStatus EffectiveStatus => RollupStatus;
    public string StatusEmoji => RollupStatus.ToEmoji();
    public List<TaskViewModel> Children { get; private set; } = [];
    public ObservableCollection<Attachment> Attachments { get; } = [];

    /// <summary>Reads the task again, with its subtree and attachments.</summary>
    public void Refresh()
    {
        if (_projects.GetTaskInProject(Id, ProjectId) is { } fresh)
            Load(fresh);
    }

    private void Load(Task task)
    {
        Task = task;
        RollupStatus = TaskRollup.RollupTask(task);
        Children = task.Children.Select(c => new TaskViewModel(c, _projects)).ToList();
        Attachments.Clear();
        foreach (var attachment in task.Attachments)
            Attachments.Add(attachment);
    }
}
