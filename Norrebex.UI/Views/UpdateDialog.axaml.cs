/*
 * Shows an update dialog that starts an update check as soon as it is built, reports the result,
 * then lets the user download the update and restart to apply it. The constructor starts the
 * check, or reuses an already pending update, and RunAsync awaits it and reveals the action
 * button. OnAction runs in two phases: the first click downloads, and once _updateReady is set the
 * next click saves state and restarts. Closing calls OnComplete with null.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Norrebex.UI.Views;

internal sealed partial class UpdateDialog : UserControl
{
    /// <summary>Called with null when dismissed.</summary>
    internal Action<object?>? OnComplete { get; set; }

    /// <summary>Parameterless constructor required by the XAML loader.</summary>
    internal UpdateDialog() => InitializeComponent();

    /// <summary>
    /// Set only by the constructor that takes a service. The parameterless constructor leaves this
    /// and _checkTask null.
    /// </summary>
    private readonly Services.UpdateService _svc;
    private readonly Task<bool>              _checkTask;
    /// <summary>
    /// Set only after a successful download. It switches OnAction from downloading to restarting.
    /// </summary>
    private          bool                    _updateReady;

    internal UpdateDialog(Services.UpdateService svc)
    {
        InitializeComponent();
        _svc = svc;

        // Localize fixed labels
        CancelBtn.Content         = Language.BtnClose;
        ManualBtn.Content         = Language.UpdateManualDownload;
        ReleaseNotesBtn.Content   = Language.ReleaseNotes;
        StatusText.Text           = Language.UpdateChecking;

        // Start update check immediately
        _checkTask = svc.HasPendingUpdate
            ? Task.FromResult(true)
            : svc.CheckForUpdatesAsync();

        // The task is discarded because RunAsync catches its own exceptions and shows them in
        // StatusText.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            bool available = await _checkTask;

            if (!available)
            {
                StatusText.Text = Language.UpdateUpToDate;
                return;
            }

            // "?" is shown when the service has no pending version string.
            StatusText.Text           = Language.UpdateAvailable(_svc.PendingVersionString ?? "?");
            ActionBtn.Content         = Language.UpdateDownloadInstall;
            ActionBtn.IsVisible       = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = Language.UpdateCheckFailed + "\n" + ex.Message;
        }
    }

    /// <summary>
    /// The outer catch keeps any exception from escaping this async void handler.
    /// </summary>
    private async void OnAction(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_updateReady)
            {
                // Restart now — save state, then apply
                try
                {
                    // Application state is saved before the update is applied. If either step
                    // throws, the error and the manual download option are shown.
                    await App.PrepareForUpdateRestartAsync();
                    _svc.ApplyUpdateAndRestart();
                }
                catch (Exception ex)
                {
                    StatusText.Text     = Language.UpdateInstallFailed + "\n" + ex.Message;
                    ManualBtn.IsVisible = true;
                }
                return;
            }

            // Download phase
            ActionBtn.IsEnabled      = false;
            // Both buttons stay disabled while downloading so that no second download starts and
            // the dialog cannot close. Both outcomes below enable them again.
            CancelBtn.IsEnabled      = false;
            DownloadProgress.IsVisible = true;
            StatusText.Text          = Language.UpdateDownloading;

            try
            {
                // Each progress percentage is posted to the UI thread, because the callback may
                // run on another thread.
                await _svc.DownloadUpdateAsync(pct =>
                    Dispatcher.UIThread.Post(() => DownloadProgress.Value = pct));

                _updateReady          = true;
                StatusText.Text       = Language.UpdateReadyToInstall;
                ActionBtn.Content     = Language.UpdateRestartNow;
                ActionBtn.IsEnabled   = true;
                CancelBtn.IsEnabled   = true;
            }
            catch (Exception ex)
            {
                StatusText.Text     = Language.UpdateDownloadFailed + "\n" + ex.Message;
                ActionBtn.IsEnabled = true;
                CancelBtn.IsEnabled = true;
                ManualBtn.IsVisible = true;
            }
        }
        catch
        {
        }
    }

    private void OnManualDownload(object? sender, RoutedEventArgs e)
    {
        // Opens the manual download URL through the shell. Any failure is ignored.
        try { Process.Start(new ProcessStartInfo(_svc.ManualDownloadUrl) { UseShellExecute = true }); }
        catch { }
    }

    private void OnReleaseNotes(object? sender, RoutedEventArgs e)
        => Views.SettingsDialog.OpenUrl(
            Services.ReleaseNotes.ForApp(_svc.PendingVersionString, Language.CurrentLanguage));

    private void OnCancel(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
