using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Norrebex.UI.Views;

/// <summary>Makes a control take files dropped from the system.</summary>
internal static class FileDropZone
{
    /// <summary>
    /// Files dragged over <paramref name="target"/> are accepted as a copy; on drop the local
    /// paths go to <paramref name="onPaths"/>. Drops without local files (text, items with no
    /// path on this machine) are left alone.
    /// </summary>
    internal static void Attach(Control target, Action<IReadOnlyList<string>> onPaths) =>
        Attach(target, (paths, _) => onPaths(paths));

    /// <summary>As above, with the drop's event for where it landed.</summary>
    internal static void Attach(Control target, Action<IReadOnlyList<string>, DragEventArgs> onPaths)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (!e.DataTransfer.Contains(DataFormat.File))
                return;
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        });
        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var paths = e.DataTransfer.TryGetFiles()?
                .Select(item => item.TryGetLocalPath())
                .OfType<string>()
                .ToList();
            if (paths is not { Count: > 0 })
                return;
            e.Handled = true;
            onPaths(paths, e);
        });
    }
}
