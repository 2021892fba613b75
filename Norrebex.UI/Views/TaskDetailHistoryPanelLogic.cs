namespace Norrebex.UI.Views;

/// <summary>
/// Decides whether the History tab is reopened after a data change.
/// </summary>
internal static class TaskDetailHistoryPanelLogic
{
    /// <summary>
    /// It reopens only when the tab was open and both a view model and a history service exist.
    /// </summary>
    internal static bool ShouldReopenHistory(bool wasOpen, bool hasVm, bool hasHistoryService) =>
        wasOpen && hasVm && hasHistoryService;
}
