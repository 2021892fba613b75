using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// The theme keys, style classes and emoji that stand for a status or a DoD step state.
/// </summary>
internal static class StatusKeys
{
    private static string ColourName(NorrebexStatus status) => status switch
    {
        NorrebexStatus.Green => "Green",
        NorrebexStatus.Orange => "Orange",
        NorrebexStatus.Red => "Red",
        _ => "White",
    };

    extension(NorrebexStatus status)
    {
        /// <summary>The dot brush key, e.g. NorrebexGreenDot.</summary>
        internal string ToDotKey() => $"Norrebex{ColourName(status)}Dot";

        /// <summary>The card style class of NorrebexStyles.axaml, e.g. status-green.</summary>
        internal string ToStatusClass() => "status-" + ColourName(status).ToLowerInvariant();

        internal string ToFgKey() => $"Norrebex{ColourName(status)}Fg";

        internal string ToFgSubKey() => $"Norrebex{ColourName(status)}FgSub";

        internal string ToEmoji() => status switch
        {
            NorrebexStatus.Green => "🟢",
            NorrebexStatus.Orange => "🟠",
            NorrebexStatus.Red => "🔴",
            _ => "⚪",
        };
    }

    extension(DodStep step)
    {
        /// <summary>The dot brush key of the step's state: done green, blocked orange, canceled
        /// red, undone white.</summary>
        internal string DotBrushKey => step.State switch
        {
            DodStepState.Done => "NorrebexGreenDot",
            DodStepState.Blocked => "NorrebexOrangeDot",
            DodStepState.Canceled => "NorrebexRedDot",
            _ => "NorrebexWhiteDot",
        };
    }
}
