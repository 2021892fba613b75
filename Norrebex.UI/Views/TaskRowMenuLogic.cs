using Norrebex.Core.Models;
using Norrebex.Plugins;

namespace Norrebex.UI.Views;

/// <summary>
/// Pure decision logic behind the task row's menu actions.
/// </summary>
internal static class TaskRowMenuLogic
{
    /// <summary>
    /// The Follow Up entry's show-rule: the stored status must be Blocked and
    /// the concrete open episode must itself be an open Blocked episode.
    /// </summary>
    internal static bool CanFollowUp(NorrebexStatus storedStatus, StatusEpisode? openEpisode) =>
        storedStatus == NorrebexStatus.Blocked
        && openEpisode is { Status: NorrebexStatus.Blocked, IsOpen: true };
}
