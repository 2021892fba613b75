namespace Norrebex.UI.Services;

/// <summary>
/// Implemented by task-editing tabs so the host's drag-onto-task-header can
/// append a line to the in-flight editor without going through a DB round-trip.
/// </summary>
internal interface INoteAppendTarget
{
    /// <summary>
    /// True when the tab has an editor open for the given task id.
    /// </summary>
    bool IsEditingTask(int taskId);

    /// <summary>
    /// Appends the line to the content in the open editor.
    /// </summary>
    void AppendContent(string text);
}
