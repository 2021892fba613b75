using Avalonia.Controls;
using Avalonia.Interactivity;
using Norrebex.Core.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

public partial class FullscreenEditorWindow : Window
{
    private NoteEditorView _editor = null!;

    /// <summary>Set once the pending save is stored, so the close that follows goes through.</summary>
    private bool _noteSaved;

    /// <summary>
    /// Leaves _editor null and the header unset; only the other constructor builds the editor, so
    /// handlers must allow for null.
    /// </summary>
    public FullscreenEditorWindow()
    {
        InitializeComponent();
    }

    public FullscreenEditorWindow(
        TaskViewModel vm,
        NoteHistoryService noteHistoryService,
        SettingsService settingsService,
        ProjectService? projectService = null)
    {
        InitializeComponent();

        TitleText.Text = $"{vm.StatusEmoji} {vm.Name}";

        // Localise the header buttons and status text
        SaveBtn.Content = Language.BtnSaveCtrlS;
        CloseBtn.Content = Language.BtnClose;
        StatusText.Text   = Language.NoteEditorFullscreenAutoSaved;

        _editor = new NoteEditorView();
        _editor.Initialize("task", vm.Id, noteHistoryService, settingsService, projectService);
        _editor.SetContent(vm.Notes);

        // Reflect save state in the status line at the bottom of the window
        _editor.SnapshotSaved += (_, e) =>
        {
            // A missing change description is formatted as an empty string.
            StatusText.Text = e.IsManualSave
                ? Language.NoteEditorFullscreenManuallySaved(e.ChangeDescription ?? "")
                : Language.NoteEditorAutoSaved(e.ChangeDescription ?? "");
        };

        EditorHost.Content = _editor;
    }

    private void OnManualSave(object? sender, RoutedEventArgs e)
    {
        // Refocuses the editor and shows the shortcut hint, which stays in the status line until
        // the next SnapshotSaved.
        _editor?.FocusEditor();
        StatusText.Text = Language.NoteEditorFullscreenHint;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The note is saved before the window goes, by its Close button or its title bar: the close
    /// is put off once, the editor flushes with a bounded wait, and the window closes again. The
    /// task page reloads the note when the window has closed, so it reads this save.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_editor is null || !MainWindowLogic.ShouldSaveNoteBeforeClosing(e.Cancel, _noteSaved, _editor.IsReady, e.CloseReason))
            return;
        e.Cancel = true;
        await _editor.FlushPendingSaveAsync(TimeSpan.FromSeconds(2));
        _noteSaved = true;
        Close();
    }
}
