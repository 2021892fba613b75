using System;
using Norrebex.Core.Models;
using Norrebex.Plugins;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

internal static class TaskTabSelection
{
    /// <summary>
    /// What a task's target tab resolves to on open — pure: no UI access,
    /// everything comes in as a value. Compare stays when it is loaded for the
    /// same task; kanban and to-do list tasks open on their own tab unless Notes
    /// is kept; then the keep flags are checked in turn. Otherwise the retained
    /// <paramref name="activeTab"/> is normalized to a tab any task can show.
    /// </summary>
    internal static string ResolveTargetTab(
        string activeTab, bool isKanban, bool isTodoList,
        bool keepTasksTab, bool keepNotesTab,
        bool compareLoaded = false, bool sameTask = false)
    {
        // Compare survives only when it is active, loaded and for the same task; otherwise the
        // rules below decide.
        if (activeTab == "compare" && compareLoaded && sameTask) return "compare";
        // Kanban and to-do list tasks ignore keepTasksTab; only keepNotesTab overrides their own
        // tab.
        if (isKanban) return keepNotesTab ? "notes" : "kanban";
        if (isTodoList) return keepNotesTab ? "notes" : "todolist";
        if (keepTasksTab) return "tasks";
        if (keepNotesTab) return "notes";
        return NormalizeFallbackTab(activeTab);
    }

    /// <summary>
    /// Where a plain row click lands a typed task: kanban opens Kanban, list
    /// opens To-Do List, anything else opens Notes.
    /// </summary>
    internal static string RowClickTab(TaskType taskType) =>
        taskType switch
        {
            TaskType.Kanban => "kanban",
            TaskType.TodoList => "todolist",
            _ => "notes",
        };

    /// <summary>
    /// The tab token a task actually retains — "compare" maps back to Tasks.
    /// </summary>
    internal static string ToPersistedTab(string tab) => tab == "compare" ? "tasks" : tab;

    /// <summary>
    /// The tab to show once Compare is closed: Notes if Compare was active.
    /// </summary>
    internal static string TabAfterCompareClosed(string activeTab) =>
        activeTab == "compare" ? "notes" : activeTab;

    /// <summary>Optional count-OR-dot contract: retain only positive counts.</summary>
    internal static int? PluginBadgeCount(ITaskTabProvider? provider, int? taskId)
    {
        if (taskId is not { } id || provider is not ITaskTabBadge badge)
            return null;
        try
        {
            // Zero and negative counts give null, the same as no count.
            return badge.GetBadgeCount(id) is int count && count > 0 ? count : null;
        }
        catch (Exception)
        {
            // A throwing provider is treated as giving no count.
            return null;
        }
    }

    /// <summary>Optional trailing-glyph contract; a faulting provider just shows no action.</summary>
    internal static (string Label, string? Tooltip, Geometry? Icon)? PluginTabAction(ITaskTabProvider? provider)
    {
        if (provider is not ITaskTabAction action)
            return null;
        try
        {
            string? label = action.ActionLabel;
            // A blank label yields no action even when a tooltip or icon is supplied.
            return string.IsNullOrWhiteSpace(label)
                ? null
                : (label, action.ActionTooltip, ParseIcon(action.ActionIconPath));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Geometry? ParseIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            // A path that fails to parse drops only the icon; the action still shows.
            return Geometry.Parse(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string NormalizeFallbackTab(string activeTab)
    {
        // History is not restored as a fallback; it opens on Notes.
        string fallback = activeTab == "history" ? "notes" : activeTab;
        // Tabs that not every task can show fall back to Notes.
        return fallback is "kanban" or "todolist" or "compare" ? "notes" : fallback;
    }
}
