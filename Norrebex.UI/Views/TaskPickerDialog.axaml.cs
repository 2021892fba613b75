/*
 * Shows a searchable list of every task across all projects so the user can pick one to link. The
 * ProjectService constructor builds _allItems once and tags each task with an emoji for its
 * status. Searching narrows the shown list without changing that master list. Confirming passes
 * the selected task to OnComplete as a TaskLinkResult, and cancelling passes null.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Linq;
using Language = Norrebex.UI.Language;

namespace Norrebex.UI.Views;

internal sealed partial class TaskPickerDialog : UserControl
{
    /// <summary>
    /// Gets a TaskLinkResult on confirm or null on cancel; if it is unset, the outcome is dropped.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    private List<TaskPickerItem> _allItems = new();

    /// <summary>
    /// Only builds the controls, so no tasks are loaded and the list stays empty.
    /// </summary>
    public TaskPickerDialog()
    {
        InitializeComponent();
    }

    internal TaskPickerDialog(ProjectService projectService)
    {
        InitializeComponent();

        SearchBox.PlaceholderText = Language.TaskPickerSearch;
        OkBtn.Content = Language.TaskPickerLinkBtn;
        CancelBtn.Content = Language.BtnCancel;

        LoadTasks(projectService);

        // Waits until the control is in the visual tree, then focuses the search box with its text
        // selected.
        AttachedToVisualTree += (_, _) => InputFocus.Focus(SearchBox, InputCaret.SelectAll);
    }

    private void LoadTasks(ProjectService projectService)
    {
        var snapshotsByProject = projectService.ComputeStatusSnapshotsByProject();
        _allItems = projectService.GetAllTasksFlat()
            .Select(pair =>
            {
                // A task whose project has no snapshot falls back to Normal status.
                var status = snapshotsByProject.TryGetValue(pair.Task.ProjectId, out var snapshot)
                    ? snapshot.TaskStatus(pair.Task.Id)
                    : Core.Models.NorrebexStatus.Normal;
                return new TaskPickerItem
                {
                    TaskId = pair.Task.Id,
                    ProjectId = pair.Task.ProjectId,
                    TaskName = pair.Task.Name,
                    ProjectName = pair.ProjectName,
                    Emoji = status.ToEmoji()
                };
            })
            .ToList();

        ResultsList.ItemsSource = _allItems;
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(query))
        {
            ResultsList.ItemsSource = _allItems;
            return;
        }

        var lower = query.ToLowerInvariant();
        // Matches the query as a case-insensitive substring of the task or project name, into a
        // new list so _allItems keeps the full set for the next query.
        ResultsList.ItemsSource = _allItems.Where(i =>
            i.TaskName.Contains(lower, StringComparison.OrdinalIgnoreCase) ||
            i.ProjectName.Contains(lower, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e) => Confirm();
    private void OnOk(object? sender, RoutedEventArgs e) => Confirm();
    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    private void Confirm()
    {
        // With nothing selected, OnComplete is not called.
        if (ResultsList.SelectedItem is TaskPickerItem selected)
            OnComplete?.Invoke(new TaskLinkResult(selected.TaskId, selected.ProjectId, selected.TaskName));
    }
}
