using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Norrebex.UI.Views;

/// <summary>
/// Inline prompt for one line of text, such as a new folder name.
/// </summary>
internal sealed partial class TextInputDialog : UserControl
{
    /// <summary>
    /// Receives the trimmed text on confirm, or null on Cancel.
    /// </summary>
    internal Action<string?>? OnComplete { get; set; }

    internal TextInputDialog(string title, string button, string initial)
    {
        InitializeComponent();
        DialogTitle.Text = title;
        OkBtn.Content = button;
        CancelBtn.Content = Language.BtnCancel;
        InputBox.Text = initial;

        // Selecting the prefilled text lets typing replace it.
        AttachedToVisualTree += (_, _) => InputFocus.Focus(InputBox, InputCaret.SelectAll);
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Confirm();

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Confirm();
    }

    private void Confirm()
    {
        // An empty or blank entry leaves the dialog open, as the other name dialogs do.
        if (DialogInputLogic.NormalizeRequiredText(InputBox.Text) is not { } text)
            return;
        OnComplete?.Invoke(text);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
