using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;

namespace Norrebex.UI.Services;

/// <summary>
/// The <see cref="IUpdateManager"/> the program runs with: Velopack's <see cref="UpdateManager"/>
/// on the release feed named by the <see cref="SourceVariable"/> environment variable (a URL or a
/// folder of Velopack releases), so no run reaches an address fixed in the code.
/// </summary>
internal sealed class VelopackUpdateManager : IUpdateManager
{
    /// <summary>The environment variable holding the release feed.</summary>
    internal const string SourceVariable = "NORREBEX_UPDATE_URL";

    private readonly string? _source;
    private UpdateManager? _manager;

    internal VelopackUpdateManager(string? source) => _source = source;

    /// <summary>
    /// Answered from Velopack's locator rather than an UpdateManager, which can't be built without
    /// a feed. A process that never ran VelopackApp (tests, other hosts) has no locator and so
    /// counts as not installed.
    /// </summary>
    public bool IsInstalled =>
        VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is not null;

    /// <summary>Built on first use, so a missing feed only matters once an installed run checks.</summary>
    private UpdateManager Manager => _manager ??= string.IsNullOrWhiteSpace(_source)
        ? throw new InvalidOperationException($"No update source is set ({SourceVariable}).")
        : new UpdateManager(_source);

    public Task<UpdateInfo> CheckForUpdatesAsync() => Manager.CheckForUpdatesAsync()!;

    public Task DownloadUpdatesAsync(UpdateInfo updateInfo, Action<int> progress) =>
        Manager.DownloadUpdatesAsync(updateInfo, progress);

    public void ApplyUpdatesAndRestart(UpdateInfo updateInfo) =>
        Manager.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease);
}
