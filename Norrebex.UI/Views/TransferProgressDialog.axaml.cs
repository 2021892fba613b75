using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Norrebex.UI.Views;

/// <summary>
/// Progress dialog for long-running data operations (backup, restore).
/// Stays open until the operation finalizes — Cancel only sets the token, the
/// caller calls <see cref="Close"/> once the operation is done.
/// </summary>
internal sealed partial class TransferProgressDialog : UserControl
{
    /// <summary>
    /// Invoked by <see cref="Close"/> with a null argument to dismiss this dialog.
    /// </summary>
    internal Action<object?>? OnComplete { get; set; }

    /// <summary>Cancelled by the Cancel button; never disposed until Close.</summary>
    internal CancellationToken Cancellation => _cancel.Token;

    private readonly CancellationTokenSource _cancel = new();

    internal TransferProgressDialog()
    {
        InitializeComponent();
    }

    internal TransferProgressDialog(string title) : this()
    {
        TitleText.Text = title;
        CaptionText.Text = Language.TransferPreparing;
        CancelBtn.Content = Language.BtnCancel;
    }

    internal void Report(string caption, double fraction)
    {
        CaptionText.Text = caption;
        // A fraction of zero or below shows the indeterminate animation, so reporting 0 keeps the
        // bar moving until real progress is known.
        Bar.IsIndeterminate = fraction <= 0;
        // The bar spans 0 to 1, so 0.25 fills a quarter.
        Bar.Value = fraction;
    }

    internal void Close()
    {
        // Disposing first means the Cancellation token must not be used to cancel after this
        // point; Close is expected to run once, after the operation has finished.
        _cancel.Dispose();
        OnComplete?.Invoke(null);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // disabled immediately so a second click can't cancel again;
        // the caller still closes it exactly once
        CancelBtn.IsEnabled = false;
        // Only signals the token; the dialog stays open until the caller calls Close.
        _cancel.Cancel();
    }
}
