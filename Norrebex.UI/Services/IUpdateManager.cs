using System;
using System.Threading.Tasks;
using Velopack;

namespace Norrebex.UI.Services;

/// <summary>
/// Modular interface for Velopack update operations.
/// Enables testing of update logic without requiring actual Velopack infrastructure.
/// </summary>
internal interface IUpdateManager
{
    /// <summary>
    /// Indicates whether the application is installed via Velopack.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// Checks for available updates.
    /// Returns null if no update is available.
    /// </summary>
    Task<UpdateInfo> CheckForUpdatesAsync();

    /// <summary>
    /// Downloads the specified update, reporting progress (0-100).
    /// </summary>
    Task DownloadUpdatesAsync(UpdateInfo updateInfo, Action<int> progress);

    /// <summary>
    /// Applies downloaded updates and restarts the application.
    /// </summary>
    void ApplyUpdatesAndRestart(UpdateInfo updateInfo);
}
