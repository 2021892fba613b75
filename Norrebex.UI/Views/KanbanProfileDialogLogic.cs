/*
 * Builds the save state for a kanban profile from the entered name, the stored profile and any
 * pending edits, using the helpers above it to normalize WIP limits and step lists.
 */
using Norrebex.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Norrebex.UI.Views;

/// <summary>
/// Encapsulates the pure validation and save-shaping rules used by the kanban profile
/// dialog so they can be tested without instantiating Avalonia controls.
/// </summary>
internal static class KanbanProfileDialogLogic
{
    internal static Dictionary<string, int> CloneWipLimits(Dictionary<string, int>? wipLimits)
    {
        // A null input comes back as null; otherwise the new dictionary holds its own entries, so
        // adding or removing keys in it leaves the source unchanged.
        return wipLimits is null ? null! : new Dictionary<string, int>(wipLimits);
    }

    internal static Dictionary<string, int>? NullIfEmpty(Dictionary<string, int>? wipLimits)
    {
        // Both null and empty inputs give null, since a null Count makes the comparison false.
        return wipLimits?.Count > 0 ? wipLimits : null;
    }

    internal static List<DodStepTemplate> CleanSteps(IEnumerable<DodStepTemplate> steps)
    {
        // Steps whose label is blank or whitespace, such as "  ", are dropped; the rest keep their
        // order.
        return steps.Where(step => !string.IsNullOrWhiteSpace(step.Label)).ToList();
    }

    internal static KanbanProfileSaveState BuildSaveState(
        string? rawName,
        KanbanProfile profile,
        (List<string> Stages, Dictionary<string, int>? WipLimits, List<DodStepTemplate> Steps)? pending)
    {
        var normalizedName = DialogInputLogic.NormalizeRequiredText(rawName);
        // A rejected name yields a not-saveable state with empty lists and no limits.
        if (normalizedName is null)
        {
            return new KanbanProfileSaveState(
                false,
                null,
                new List<string>(),
                null,
                new List<DodStepTemplate>());
        }

        var stages = pending?.Stages ?? profile.Stages.ToList();
        // Each pending field falls back to the profile separately, so a pending null WipLimits
        // keeps the profile's limits.
        var wipLimits = pending?.WipLimits ?? profile.WipLimits;
        var steps = pending?.Steps ?? profile.DodSteps.ToList();

        return new KanbanProfileSaveState(
            true,
            normalizedName,
            stages,
            NullIfEmpty(wipLimits),
            CleanSteps(steps));
    }
}
