using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

/// <summary>
/// Inline yes/no prompt: a title, a message and the button that confirms. Callers also use it to
/// show a plain message, whichever button closes it.
/// </summary>
internal sealed partial class ConfirmDialog : UserControl
{
    /// <summary>
    /// Receives true from the confirm button and false from Cancel; a dismissed overlay gives
    /// null instead, which callers read as "not confirmed".
    /// </summary>
    internal Action<bool?>? OnComplete { get; set; }

    /// <param name="withCancel">False for a plain message, which only needs the one button.</param>
    internal ConfirmDialog(string title, string message, string button, bool withCancel = true)
    {
        InitializeComponent();
        DialogTitle.Text = title;
        MessageText.Text = message;
        ConfirmBtn.Content = button;
        CancelBtn.Content = Language.BtnCancel;
        CancelBtn.IsVisible = withCancel;

        // The confirm button takes focus once laid out, so Enter confirms and keys no longer reach
        // the page under the overlay.
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => ConfirmBtn.Focus(), DispatcherPriority.Loaded);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(false);
}
