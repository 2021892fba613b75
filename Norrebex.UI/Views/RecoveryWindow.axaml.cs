/*
 * Lets the user recover after a failed startup by choosing a backup of the data directory or
 * carrying on without one. The constructor fills the backup list before the buttons are wired.
 * Restore runs on a background task, clears the startup-failed flag, relaunches the executable and
 * exits. Ignore clears the flag and closes the window.
 */
using System.Diagnostics;
using Norrebex.Database;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Norrebex.UI.Views;

/// <summary>
/// Shown when startup failed. Offers to restore one of the DB backups Norrebex
/// keeps, or to start the app anyway.
/// </summary>
internal sealed partial class RecoveryWindow : Window
{
    /// <summary>
    /// Filled in the same order as SlotList.Items, so the list's SelectedIndex can index this list
    /// directly.
    /// </summary>
    private readonly List<BackupService.BackupSlot> _slots = new();
    private readonly string _dataDir;

    /// <summary>
    /// Supplies a default data directory and a placeholder message so the designer can construct
    /// the window.
    /// </summary>
    internal RecoveryWindow() : this(AppPaths.DataDirectory, "Design-time preview")
    {
    }

    internal RecoveryWindow(string dataDir, string errorMessage)
    {
        _dataDir = dataDir;
        InitializeComponent();

        // Keeps only the first non-empty line. For example, "DB locked\n at X" shows "DB locked".
        // An empty or newline-only message falls back to the raw text, and anything over 160
        // characters is cut and ends with an ellipsis.
        var firstLine = errorMessage.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? errorMessage;
        ErrorSummary.Text = firstLine.Length > 160 ? firstLine[..160] + "…" : firstLine;

        // LoadSlots runs before WireButtons, so the Restore button's initial state already
        // reflects the preselected slot.
        LoadSlots();
        WireButtons();
    }

    private void LoadSlots()
    {
        _slots.AddRange(BackupService.ListBackupSlots(_dataDir));

        // With no slots nothing gets selected, so WireButtons leaves Restore disabled.
        if (_slots.Count == 0)
        {
            StatusLabel.Text = "No backups found. You can start the app anyway or reinstall a previous version manually.";
            return;
        }

        foreach (var slot in _slots)
        {
            var item = new ListBoxItem
            {
                Tag = slot,
                Content = new StackPanel
                {
                    Margin = new Thickness(4, 6),
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = $"Version {slot.Version}", Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeight.Medium },
                        new TextBlock
                        {
                            Text = $"Backed up {slot.CreatedUtc.ToLocalTime():yyyy-MM-dd  HH:mm}",
                            Foreground = new SolidColorBrush(Color.Parse("#777777")),
                            FontSize = 11
                        }
                    }
                }
            };
            SlotList.Items.Add(item);
        }

        // Preselect the first slot
        SlotList.SelectedIndex = 0;
    }

    private void WireButtons()
    {
        SlotList.SelectionChanged += (_, _) => BtnRestore.IsEnabled = SlotList.SelectedIndex >= 0;
        BtnRestore.IsEnabled = SlotList.SelectedIndex >= 0;

        BtnRestore.Click += async (_, _) =>
        {
            var idx = SlotList.SelectedIndex;
            if (idx < 0 || idx >= _slots.Count) return;

            var slot = _slots[idx];
            // Both buttons are disabled so neither can be clicked again while the restore is
            // running.
            BtnRestore.IsEnabled = false;
            BtnIgnore.IsEnabled = false;
            StatusLabel.Text = "Restoring…";

            // Exceptions are turned into a message string, so the status label is only updated
            // after the await.
            var error = await Task.Run(() =>
            {
                try
                {
                    BackupService.RestoreSlot(_dataDir, slot.Path);
                    // Reached only if RestoreSlot did not throw, so a failed restore leaves the
                    // flag set.
                    BackupService.ClearStartupFailedFlag(_dataDir);
                    return (string?)null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            });

            if (error != null)
            {
                StatusLabel.Text = $"Restore failed: {error}";
                BtnRestore.IsEnabled = true;
                BtnIgnore.IsEnabled = true;
                return;
            }

            StatusLabel.Text = "Restored. Restarting…";
            await Task.Delay(800);

            // Starts a fresh copy of the same executable before exiting. If the path can't be
            // found, the app still exits without relaunching.
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (exe is not null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            Environment.Exit(0);
        };

        BtnIgnore.Click += (_, _) =>
        {
            BackupService.ClearStartupFailedFlag(_dataDir);
            Close();
        };
    }
}
