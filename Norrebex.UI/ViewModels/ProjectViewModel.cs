using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.UI.ViewModels;

/// <summary>The answer of the new-project dialog.</summary>
public sealed record CreateProjectArgs(string Emoji, string Name, string? Description);

/// <summary>The answer of the edit-project dialog; the .md folders one path per entry.</summary>
public sealed record EditProjectArgs(string Emoji, string Name, string? Description, IReadOnlyList<string> MdRepoPaths);

/// <summary>
/// One active project as the project list shows it, with its rolled-up status.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject
{
    private readonly ProjectService _projects;

    public ProjectViewModel(Project project, ProjectService projects)
    {
        _projects = projects;
        Project = project;
        ComputedStatus = projects.ComputeProjectStatus(project.Id);
    }

    [ObservableProperty]
    private Project _project;

    [ObservableProperty]
    private NorrebexStatus _computedStatus;

    public int Id => Project.Id;
    public string Emoji => Project.Emoji;
    public string Name => Project.Name;
    public string DisplayName => string.IsNullOrEmpty(Project.Emoji) ? Project.Name : $"{Project.Emoji} {Project.Name}";
    public string? Description => Project.Description;
    public string LastUpdateFormatted => Project.LastUpdate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>The project's .md folders; stored one path per line.</summary>
    public IReadOnlyList<string> MdRepoPaths =>
        (Project.MdRepoPath ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Reads the project and its status again after its tasks changed.</summary>
    public void RefreshTasks()
    {
        if (_projects.GetProject(Id) is { } fresh)
            Project = fresh;
        ComputedStatus = _projects.ComputeProjectStatus(Id);
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void SaveEdit(EditProjectArgs args)
    {
        _projects.UpdateProject(Id, args.Emoji, args.Name, args.Description);
        _projects.SetMdRepoPath(Id, string.Join('\n', args.MdRepoPaths));
    }
}
