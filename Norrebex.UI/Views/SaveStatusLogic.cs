namespace Norrebex.UI.Views;

/// <summary>Pure formatting for the Task-menu save feedback (toast + toolbar status).</summary>
internal static class SaveStatusLogic
{
    /// <summary>Toast line shown when a note is saved. Content is the change description — the task/subtask
    /// name (or progress update / rename), never a timestamp. With no change it is just "auto-saved…"/"saved manually…".</summary>
    internal static string Describe(bool isManualSave, string? changeDescription)
    {
        // A null change description becomes an empty argument, so with no change the toast carries
        // only the auto-saved or saved-manually wording. Anything other than a manual save takes
        // the auto-saved text.
        if (!isManualSave) return Language.NoteEditorAutoSaved(changeDescription ?? "");
        // Manual saves get their own wording, so the user can tell their explicit save from a
        // background one.
        return Language.NoteEditorSavedManually(changeDescription ?? "");
    }

    /// <summary>True when a silent task-detail save may close the window. If the user has since opened
    /// another task, that open task has its own guard and a save targeted back at the old note must not
    /// close its window.</summary>
    internal static bool IsShownTasksSave(int? shownTaskId, int savedNoteId)
        => shownTaskId is null || shownTaskId == savedNoteId;

    /// <summary>The toolbar save status is visible only on task detail. Slide status-dot click swaps this
    /// toolbar to metadata mode and must not show the left-side saved-file status.</summary>
    internal static string ToolbarText(bool onTaskDetail, string status) => onTaskDetail ? (status ?? "") : "";
}
