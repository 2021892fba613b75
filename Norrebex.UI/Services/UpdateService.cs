using System;
using System.Threading.Tasks;
using Velopack;

namespace Norrebex.UI.Services;

/// <summary>
/// The program's update flow over an <see cref="IUpdateManager"/>: check, download with progress,
/// apply and restart. The update found by the last check is kept, so the dialog opened after the
/// startup check needn't ask again.
/// </summary>
internal sealed class UpdateService
{
    private readonly IUpdateManager _manager;
    private UpdateInfo? _pending;

    internal UpdateService() : this(Environment.GetEnvironmentVariable(VelopackUpdateManager.SourceVariable)) { }

    private UpdateService(string? source) : this(new VelopackUpdateManager(source), source ?? "") { }

    internal UpdateService(IUpdateManager manager, string manualDownloadUrl)
    {
        _manager = manager;
        ManualDownloadUrl = manualDownloadUrl;
    }

    /// <summary>Where the releases can be fetched by hand: the configured release feed.</summary>
    internal string ManualDownloadUrl { get; }

    internal bool HasPendingUpdate => _pending is not null;

    /// <summary>The version of the pending update, null when there is none.</summary>
    internal string? PendingVersionString => _pending?.TargetFullRelease.Version.ToString();

    /// <summary>
    /// True when a newer release is available. A run not installed through Velopack has nothing to
    /// update, so it reports none without asking; failures of the check reach the caller.
    /// </summary>
    internal async Task<bool> CheckForUpdatesAsync()
    {
        if (!_manager.IsInstalled) return false;
        _pending = await _manager.CheckForUpdatesAsync();
        return _pending is not null;
    }

    /// <summary>Downloads the pending update, reporting progress on a 0–100 scale.</summary>
    internal Task DownloadUpdateAsync(Action<int> progress) =>
        _manager.DownloadUpdatesAsync(_pending ?? throw new InvalidOperationException("No update is pending."), progress);

    /// <summary>Applies the downloaded update; the process exits and the new version starts.</summary>
    internal void ApplyUpdateAndRestart() =>
        _manager.ApplyUpdatesAndRestart(_pending ?? throw new InvalidOperationException("No update is pending."));
}
