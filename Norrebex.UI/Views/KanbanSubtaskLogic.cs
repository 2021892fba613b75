/*
 * Validates and applies edits to a list of DodStep checklist entries, and decides whether a
 * subtask name has actually changed. Each mutator returns false and changes nothing when the index
 * is out of range or the text normalizes to null. Callers can use that result to skip follow-up
 * work.
 */
using System.Collections.Generic;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// When ShouldUpdate is false, Name is always null.
/// </summary>
internal readonly record struct SubtaskNameUpdate(bool ShouldUpdate, string? Name);

internal static class KanbanSubtaskLogic
{
    internal static bool TryAddItem(ICollection<DodStep> items, string? rawLabel)
    {
        var label = DialogInputLogic.NormalizeRequiredText(rawLabel);
        if (label is null)
        {
            return false;
        }

        // New steps always start Undone with an empty Stage.
        items.Add(new DodStep
        {
            Label = label,
            Stage = string.Empty,
            State = DodStepState.Undone,
        });
        return true;
    }

    internal static bool ToggleItem(IReadOnlyList<DodStep> items, int index)
    {
        if (index < 0 || index >= items.Count)
        {
            return false;
        }

        // Flips using IsDone: a done step becomes Undone, and any other becomes Done.
        items[index].State = items[index].IsDone ? DodStepState.Undone : DodStepState.Done;
        return true;
    }

    internal static bool TryRenameItem(IReadOnlyList<DodStep> items, int index, string? rawLabel)
    {
        if (index < 0 || index >= items.Count)
        {
            return false;
        }

        var label = DialogInputLogic.NormalizeRequiredText(rawLabel);
        if (label is null)
        {
            return false;
        }

        items[index].Label = label;
        return true;
    }

    internal static bool TryRemoveItem(IList<DodStep> items, int index)
    {
        if (index < 0 || index >= items.Count)
        {
            return false;
        }

        items.RemoveAt(index);
        return true;
    }

    internal static SubtaskNameUpdate GetNameUpdate(string? rawName, string? currentName)
    {
        var name = DialogInputLogic.NormalizeRequiredText(rawName);
        // The comparison is ordinal, so if both names are "Build" nothing updates, but "build"
        // versus "Build" does.
        return name is not null && name != currentName
            ? new SubtaskNameUpdate(true, name)
            : new SubtaskNameUpdate(false, null);
    }
}
