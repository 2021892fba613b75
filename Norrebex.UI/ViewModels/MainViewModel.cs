using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.Services;

namespace Norrebex.UI.ViewModels;

/// <summary>
/// The main window's state: the active and archived projects in the chosen order, the selected
/// project, and the project search.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ProjectService _service;
    private readonly SearchService _search;

    public MainViewModel(ProjectService projects, SearchService search)
    {
        _service = projects;
        _search = search;
        LoadProjects();
    }

    [ObservableProperty]
    private ObservableCollection<ProjectViewModel> _projects = [];

    [ObservableProperty]
    private ObservableCollection<Project> _archivedProjects = [];

    [ObservableProperty]
    private ProjectViewModel? _selectedProject;

    /// <summary>The project list's order, by the keys the sort box carries.</summary>
    [ObservableProperty]
    private string _sortOrder = "last_update_desc";

    [ObservableProperty]
    private ProjectViewMode _viewMode = ProjectViewMode.Detail;

    [ObservableProperty]
    private string _searchQuery = "";

    [ObservableProperty]
    private bool _isSearchMode;

    [ObservableProperty]
    private ObservableCollection<SearchResultViewModel> _searchResults = [];

    /// <summary>
    /// The projects the list shows; the same list, since the search shows its hits apart. Its
    /// change is the change of Projects, so it is not announced a second time (the lists would
    /// be built twice).
    /// </summary>
    public ObservableCollection<ProjectViewModel> FilteredProjects => Projects;

    /// <summary>
    /// Reads the active and archived projects again, keeping the selection by id; a selected
    /// project no longer among the active ones (archived, deleted) leaves nothing selected.
    /// </summary>
    public void LoadProjects()
    {
        var selectedId = SelectedProject?.Id;
        Projects = new(_service.GetAllProjects(SortOrder).Select(p => new ProjectViewModel(p, _service)));
        ArchivedProjects = new(_service.GetArchivedProjects());
        SelectedProject = Projects.FirstOrDefault(p => p.Id == selectedId);
    }

    /// <summary>Whether a .md sync of the project is running.</summary>
    public bool IsSyncing(int projectId) => MdSyncService.SyncGuard.IsSyncing(projectId);

    partial void OnSortOrderChanged(string value) => LoadProjects();

    partial void OnSearchQueryChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            IsSearchMode = false;
            SearchResults = [];
            return;
        }
        SearchResults = new(_search.Search(value).Select(r => new SearchResultViewModel(r)));
        IsSearchMode = true;
    }

    [RelayCommand]
    private void SelectProject(ProjectViewModel? project) => SelectedProject = project;

    /// <summary>Creates a project from the new-project dialog's answer; it shows in the list.</summary>
    [RelayCommand]
    private void CreateProject(CreateProjectArgs args)
    {
        _service.CreateProject(args.Emoji, args.Name, args.Description);
        LoadProjects();
    }

    [RelayCommand]
    private void ArchiveProject(ProjectViewModel project)
    {
        _service.ArchiveProject(project.Id);
        LoadProjects();
    }

    [RelayCommand]
    private void DeleteProject(ProjectViewModel project)
    {
        _service.DeleteProject(project.Id);
        LoadProjects();
    }

    [RelayCommand]
    private void RestoreProject(int projectId)
    {
        _service.UnarchiveProject(projectId);
        LoadProjects();
    }

    [RelayCommand]
    private void DeleteArchivedProject(int projectId)
    {
        _service.DeleteArchivedProject(projectId);
        LoadProjects();
    }
}
