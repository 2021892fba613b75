/*
 * Avalonia dialog for choosing where to move something: an existing folder from a combo box, or a
 * trailing "new folder" entry that shows a panel for a name and a parent folder. Confirm (button
 * or Enter) turns the combo indexes into folder ids and passes them to
 * FolderMenuLogic.ResolveDialogResult. OnComplete receives that result, or null on cancel or
 * Escape.
 */
namespace Norrebex.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

/// <summary>Prompts for a destination folder (move). Confirm on button click or Enter key.</summary>
sealed partial class MoveToFolderDialog : UserControl
{
    /// <summary>
    /// The order matches FolderCombo's items, so index i is _folders[i], and index _folders.Count
    /// is the appended new-folder entry.
    /// </summary>
    private readonly IReadOnlyList<FolderOption> _folders;
    private readonly IReadOnlyList<FolderOption> _createIn;

    internal Action<object?>? OnComplete { get; set; }

    internal MoveToFolderDialog()
        : this(Array.Empty<FolderOption>(),
               Array.Empty<FolderOption>()) { }

    internal MoveToFolderDialog(IReadOnlyList<FolderOption> folders,
                                IReadOnlyList<FolderOption> createIn)
    {
        InitializeComponent();
        _folders  = folders;
        _createIn = createIn;

        TitleText.Text      = Language.MoveToFolderTitle;
        FolderLabel.Text    = Language.MoveToFolderLabel;
        NameLabel.Text      = Language.NewFolderNameLabel;
        CreateInLabel.Text  = Language.CreateInLabel;
        CancelBtn.Content   = Language.BtnCancel;
        ConfirmBtn.Content  = Language.BtnMove;

        FolderCombo.ItemsSource    = folders.Select(f => f.Label).Append(Language.NewFolderOption).ToList();
        // Either branch gives index 0. With no folders, index 0 is the new-folder entry, so the
        // name panel shows at once.
        FolderCombo.SelectedIndex  = folders.Count > 0 ? 0 : folders.Count;
        CreateInCombo.ItemsSource  = createIn.Select(f => f.Label).ToList();
        // -1 leaves nothing selected, and Confirm then passes a null parent id.
        CreateInCombo.SelectedIndex = createIn.Count > 0 ? 0 : -1;

        FolderCombo.SelectionChanged += (_, _) => UpdateNewFolderPanel();
        NameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) Confirm();
            if (e.Key == Avalonia.Input.Key.Escape) OnComplete?.Invoke(null);
        };
        // The initial SelectedIndex was set before the handler was attached, so the panel is
        // synced here.
        UpdateNewFolderPanel();
    }

    private bool NewFolderChosen => FolderCombo.SelectedIndex == _folders.Count;

    private void UpdateNewFolderPanel()
    {
        NewFolderPanel.IsVisible = NewFolderChosen;
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) => Confirm();

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);

    private void Confirm()
    {
        var idx = FolderCombo.SelectedIndex;
        // With three folders, index 3 is the new-folder entry, giving null; index 1 gives
        // _folders[1].FolderId.
        int? destId = (NewFolderChosen || idx < 0) ? null : _folders[idx].FolderId;
        var createInIndex = CreateInCombo.SelectedIndex;
        int? createInId = createInIndex < 0 ? null : _createIn[createInIndex].FolderId;
        var result = FolderMenuLogic.ResolveDialogResult(NewFolderChosen, destId, NameBox.Text, createInId);
        // A null result signals no completion.
        if (result is not null) OnComplete?.Invoke(result);
    }
}
