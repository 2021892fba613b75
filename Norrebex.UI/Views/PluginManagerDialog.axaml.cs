/*
 * Builds the plugin manager's list in code. LoadAsync asks the service for the registry and for
 * the installed plugins, pairs them by folder name ignoring case, and adds one row for each
 * registry entry plus one for each installed plugin the registry lacks. Each row's buttons call
 * InstallAsync or UninstallAsync. These report the outcome in NoteText and always finish with
 * LoadAsync, so the rows are rebuilt from fresh state. The _updated set survives those rebuilds,
 * so a row updated in this session reads as waiting for the restart rather than up to date.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Norrebex.UI.Services;

namespace Norrebex.UI.Views;

/// <summary>
/// The plugin manager, opened from the preferences: the registry's plugins and the installed ones,
/// each with what can be done to it (install, update, uninstall). Changes take effect after a
/// restart, which the footer says once one is pending.
/// </summary>
internal sealed partial class PluginManagerDialog : UserControl
{
    /// <summary>Called with null when closed.</summary>
    internal Action<object?>? OnComplete { get; set; }

    /// <summary>
    /// _service is null only after the parameterless constructor, and LoadAsync then returns at
    /// once. The handlers use it with ! because rows exist only after a load that had a service.
    /// </summary>
    private readonly PluginManagerService? _service;
    // Folders updated in this session: their row says the update waits for the restart.
    private readonly HashSet<string> _updated = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parameterless constructor required by the XAML loader.</summary>
    internal PluginManagerDialog() => InitializeComponent();

    /// <summary>
    /// Sets the texts before the first load. ShowNote(null) already shows the restart note if the
    /// service reports a change pending from earlier in the session.
    /// </summary>
    internal PluginManagerDialog(PluginManagerService service) : this()
    {
        _service = service;
        TitleText.Text = Language.PluginManagerTitle;
        CloseBtn.Content = Language.BtnClose;
        ShowNote(null);
        // LoadAsync catches what the registry throws and shows it in StatusText.
        _ = LoadAsync();
    }

    /// <summary>
    /// Rebuilds the whole list on every call, and the list is cleared first so rows never pile up
    /// across reloads. A registry failure is logged and leaves the registry empty, so installed
    /// plugins still appear as unlisted rows that offer only Uninstall.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_service is null) return;
        StatusText.Text = Language.PluginManagerLoading;
        StatusText.IsVisible = true;
        PluginList.Children.Clear();

        // Starts empty so the loops below still run when GetRegistryAsync throws.
        IReadOnlyList<PluginRegistryEntry> registry = [];
        var failed = false;
        try
        {
            registry = await _service.GetRegistryAsync();
        }
        catch (Exception ex)
        {
            AppPaths.Log("Plugin registry could not be read", ex);
            failed = true;
        }

        // Each registry entry is paired with the first installed plugin whose folder matches
        // ignoring case, or with null when none is installed.
        var installed = _service.GetInstalled();
        foreach (var entry in registry)
            PluginList.Children.Add(BuildRow(entry, installed.FirstOrDefault(i => SameFolder(i, entry)), listed: true));
        // Installed plugins the registry doesn't list still show, so they can be uninstalled.
        foreach (var entry in installed.Where(i => !registry.Any(e => SameFolder(e, i))))
            PluginList.Children.Add(BuildRow(entry, entry, listed: false));

        // If the registry fails and one plugin is installed, one row shows and the failure text
        // stays visible. If the registry is empty and nothing is installed, there are no rows, so
        // the no-plugins text shows.
        StatusText.Text = failed ? Language.PluginManagerLoadFailed : Language.PluginManagerNoPlugins;
        StatusText.IsVisible = failed || PluginList.Children.Count == 0;
    }

    /// <summary>
    /// Used both to pair entries and to find installed plugins the registry lacks, so two folders
    /// that differ only in case count as the same plugin, matching the comparer of _updated.
    /// </summary>
    private static bool SameFolder(PluginRegistryEntry a, PluginRegistryEntry b) =>
        string.Equals(a.Folder, b.Folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One plugin: name, version and description on the left; its action and Uninstall on the
    /// right; a progress line that shows while it installs.
    /// </summary>
    private Control BuildRow(PluginRegistryEntry entry, PluginRegistryEntry? installed, bool listed)
    {
        // Unlisted rows pass the installed entry as both entry and installed. They get no
        // requirement line, no release notes and no install or up-to-date action, only Uninstall.
        var info = new StackPanel { Spacing = 2 };
        // Falls back to the folder when the name is empty, as the uninstall confirmation does.
        info.Children.Add(Text(entry.Name.Length > 0 ? entry.Name : entry.Folder, 14, ThemeKeys.FgPrimary, FontWeight.SemiBold));
        // Not installed shows the registry's version. Installed shows the installed version even
        // when the registry offers a newer one.
        info.Children.Add(Text(installed is null ? entry.Version : Language.PluginManagerInstalledVersion(installed.Version),
            12, ThemeKeys.FgSecondary));
        if (entry.Description.Length > 0)
            info.Children.Add(Text(entry.Description, 12, ThemeKeys.FgSecondary));

        var supported = PluginManagerService.HostSupports(entry);
        // The requirement line appears only when the registry names a minimum host version. It
        // takes the warning colour when the host is too old, and the same flag disables the
        // Install or Update button below.
        if (listed && !string.IsNullOrWhiteSpace(entry.MinHostVersion))
            info.Children.Add(supported
                ? Text(Language.PluginManagerRequires(entry.MinHostVersion), 11, ThemeKeys.FgMuted)
                : Text(Language.PluginManagerRequiresNewerHost(entry.MinHostVersion), 11, ThemeKeys.NorrebexOrangeText));
        if (listed)
        {
            var notes = new Button
            {
                Content = Language.ReleaseNotes, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
                Foreground = AppTheme.Brush(ThemeKeys.AccentBlue), FontSize = 12,
            };
            notes.Click += (_, _) => SettingsDialog.OpenUrl(ReleaseNotes.ForPlugin(entry, Language.CurrentLanguage));
            info.Children.Add(notes);
        }

        // The progress panel starts hidden. InstallAsync shows it and its callback fills phase and
        // bar. Because LoadAsync rebuilds the list after every install, the panel never has to be
        // hidden again.
        var phase = Text("", 11, ThemeKeys.FgSecondary);
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, IsIndeterminate = true };
        var progress = new StackPanel { Spacing = 4, IsVisible = false, Children = { phase, bar } };
        info.Children.Add(progress);

        var actions = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // An update needs a listed entry whose registry version IsNewer than the installed one. A
        // listed, installed entry that is not newer falls to the else branch and shows up to date,
        // or update ready when its folder is in _updated.
        var update = installed is not null && listed && PluginManagerService.IsNewer(entry.Version, installed.Version);
        if (listed && (installed is null || update))
        {
            var install = ActionButton(update ? Language.PluginManagerUpdate : Language.PluginManagerInstall, positive: true);
            install.IsEnabled = supported;
            // update is captured so InstallAsync knows to record the folder in _updated once the
            // install succeeds.
            install.Click += async (_, _) => await InstallAsync(entry, update, progress, phase, bar);
            actions.Children.Add(install);
        }
        else if (listed)
            actions.Children.Add(Text(_updated.Contains(entry.Folder) ? Language.PluginManagerUpdateReady : Language.PluginManagerUpToDate,
                12, ThemeKeys.FgSuccess));
        // Every installed plugin gets Uninstall, listed or not, so an update row carries both
        // buttons.
        if (installed is not null)
        {
            var uninstall = ActionButton(Language.PluginManagerUninstall, positive: false);
            uninstall.Click += async (_, _) => await UninstallAsync(installed);
            actions.Children.Add(uninstall);
        }

        // The star column takes the remaining width so the wrapped texts fit beside the Auto
        // column, which sizes to the buttons.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(info);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return new Border
        {
            Background = AppTheme.Brush(ThemeKeys.BgSecondary),
            CornerRadius = new(6),
            Padding = new(12),
            Child = row,
        };
    }

    /// <summary>
    /// Locks the dialog, runs the service install with a progress callback, records updates, and
    /// reloads whether the install succeeded or failed. The catch ensures SetBusy(false) is reached
    /// after an exception.
    /// </summary>
    private async Task InstallAsync(PluginRegistryEntry entry, bool update, Control progress, TextBlock phase, ProgressBar bar)
    {
        SetBusy(true);
        progress.IsVisible = true;
        try
        {
            // Each report is posted to the UI thread before it touches the controls, so the
            // service may report from any thread.
            await _service!.InstallAsync(entry, (step, fraction) => Dispatcher.UIThread.Post(() =>
            {
                phase.Text = step == PluginInstallPhase.Downloading ? Language.PluginManagerDownloading : Language.PluginManagerInstalling;
                // Without a known size the download shows the indeterminate bar.
                bar.IsIndeterminate = step == PluginInstallPhase.Downloading && fraction <= 0;
                // The bar runs from 0 to 1, so fraction is used as it is: 0.25 fills a quarter
                // once the bar is determinate.
                bar.Value = fraction;
            }));
            // Only updates are recorded. A fresh install reloads as an up-to-date row, while an
            // updated row would otherwise also read up to date, with no hint that a restart is
            // needed.
            if (update) _updated.Add(entry.Folder);
            // Clears any earlier error and shows the restart note if the service now reports one.
            ShowNote(null);
        }
        catch (Exception ex)
        {
            AppPaths.Log($"Plugin {entry.Dll} could not be installed", ex);
            // The exception message goes into the note in the error colour, and the reload below
            // still runs.
            ShowNote(Language.PluginManagerInstallFailed(ex.Message));
        }
        SetBusy(false);
        // Rebuilding the rows lets the version text and the actions reflect the new state.
        await LoadAsync();
    }

    private async Task UninstallAsync(PluginRegistryEntry installed)
    {
        // Nothing happens without a main window or when the user declines. The confirmation names
        // the plugin the same way its row does.
        if (MainWindow.Instance is not { } window
            || !await window.Confirm(Language.PluginManagerUninstallTitle,
                Language.PluginManagerUninstallConfirm(installed.Name.Length > 0 ? installed.Name : installed.Folder),
                Language.PluginManagerUninstall))
            return;
        try
        {
            // Unlike an install, this runs synchronously and the list is not locked around it.
            _service!.Uninstall(installed);
            ShowNote(null);
        }
        catch (Exception ex)
        {
            AppPaths.Log($"Plugin {installed.Dll} could not be uninstalled", ex);
            ShowNote(Language.PluginManagerUninstallFailed(ex.Message));
        }
        await LoadAsync();
    }

    /// <summary>An error if one is given, otherwise the restart note once a change is pending.</summary>
    private void ShowNote(string? error)
    {
        // With no error and no pending restart, the note is left blank.
        NoteText.Text = error ?? (_service?.RestartRequired == true ? Language.PluginManagerRestartRequired : "");
        // The colour follows only whether an error was given, so the restart note uses the
        // secondary colour.
        NoteText.Foreground = AppTheme.Brush(error is null ? ThemeKeys.FgSecondary : ThemeKeys.NorrebexRedText);
    }

    /// <summary>While a plugin installs, nothing else can be started and the dialog stays open.</summary>
    private void SetBusy(bool busy)
    {
        // Turning off hit testing on the whole list blocks every row's buttons at once, Uninstall
        // included.
        PluginList.IsHitTestVisible = !busy;
        CloseBtn.IsEnabled = !busy;
    }

    /// <summary>
    /// Wrapping lets long names and descriptions break inside the star column instead of pushing
    /// the actions aside.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, FontWeight weight = FontWeight.Normal) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = AppTheme.Brush(brush), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Install and Update use the positive theme colours, and Uninstall uses the neutral border
    /// colour.
    /// </summary>
    private static Button ActionButton(string label, bool positive) => new()
    {
        Content = label,
        MinWidth = 96,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Background = AppTheme.Brush(positive ? ThemeKeys.BtnPositive : ThemeKeys.BorderDefault),
        Foreground = AppTheme.Brush(positive ? ThemeKeys.BtnPositiveFg : ThemeKeys.FgPrimary),
        BorderThickness = new(0),
        CornerRadius = new(4),
        Padding = new(12, 6),
    };

    /// <summary>
    /// CloseBtn is disabled by SetBusy during an install, so this cannot fire in the middle of one.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => OnComplete?.Invoke(null);
}
