using System;
using System.Threading.Tasks;

namespace Norrebex.UI.Services;

/// <summary>
/// The startup check behind the preferences button's update dot: is there a newer program or a
/// newer version of an installed plugin?
/// </summary>
internal static class UpdateNotice
{
    /// <summary>
    /// A check that fails is logged and counts as no update, so the task never faults and the dot
    /// only stays hidden.
    /// </summary>
    internal static async Task<bool> CheckAsync(UpdateService updates, PluginManagerService plugins)
    {
        var found = false;
        try { found = await updates.CheckForUpdatesAsync(); }
        catch (Exception ex) { AppPaths.Log("Update check failed", ex); }

        try { found |= (await plugins.GetAvailableUpdatesAsync()).Count > 0; }
        catch (Exception ex) { AppPaths.Log("Plugin update check failed", ex); }
        return found;
    }
}
