namespace Norrebex.UI.Views;

/// <summary>
/// One task opened from the picker, ready to paste into the markdown as a
/// <c>@Norrebex[#id](project:N,task:N)</c> link. The name is captured at open time.
/// </summary>
internal sealed record TaskLinkResult(int TaskId, int ProjectId, string TaskName);

/// <summary>One row of the task picker.</summary>
internal sealed class TaskPickerItem
{
    internal int TaskId { get; init; }
    internal int ProjectId { get; init; }
    /// <summary>
    /// Empty defaults keep the display strings non-null when a row is built without them.
    /// </summary>
    public string TaskName { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string Emoji { get; init; } = "";
}
