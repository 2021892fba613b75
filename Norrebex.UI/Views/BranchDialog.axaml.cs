/*
 * Collects an emoji, a required name and an optional description for a new branch, prefilled from
 * the origin's name, and hands a BranchRequest to OnComplete on create or null on cancel.
 */
using Norrebex.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Norrebex.UI.Views;

internal sealed partial class BranchDialog : UserControl
{
    private const string DefaultEmoji = "🌿";

    internal Action<object?>? OnComplete { get; set; }

    internal BranchDialog(string originName)
    {
        InitializeComponent();
        DialogTitle.Text = Language.BranchDialogTitle;
        HintText.Text = Language.BranchDialogHint;
        EmojiLabel.Text = Language.LabelEmoji;
        NameLabel.Text = Language.LabelName;
        DescLabel.Text = Language.LabelDesc;
        DescBox.PlaceholderText = Language.ProjectDescPlaceholder;
        CancelBtn.Content = Language.BtnCancel;
        CreateBtn.Content = Language.BranchBtnCreate;
        EmojiBox.Text = DefaultEmoji;
        NameBox.Text = originName;

        // Focus waits until the control is in the visual tree; selecting all lets typing replace
        // the prefilled name.
        AttachedToVisualTree += (_, _) => InputFocus.Focus(NameBox, InputCaret.SelectAll);
    }

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        // A name that normalizes to null ignores the click and keeps the dialog open.
        if (DialogInputLogic.NormalizeRequiredText(NameBox.Text) is not { } name)
            return;

        // DefaultEmoji is passed as the fallback for the emoji field.
        OnComplete?.Invoke(new BranchRequest(
            DialogInputLogic.NormalizeEmoji(EmojiBox.Text, DefaultEmoji), name, DialogInputLogic.NormalizeOptionalText(DescBox.Text)));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
