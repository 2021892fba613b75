/*
 * Edits two in-memory lists for a board editor: columns (name, optional WIP limit) and done-steps
 * (label, assigned column). It then validates both into a commit result. Renaming or removing a
 * column carries over to steps that named it; removal clears them to "", which the commit check
 * then rejects. Each mutator returns false and changes nothing when the index is out of range.
 */
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

internal static class KanbanDodEditorLogic {
    /// <summary>
    /// Non-numeric, zero or negative text means no limit: "4" gives 4, "0" and "x" give null.
    /// </summary>
    internal static int? ParseWipLimit(string text) =>
        int.TryParse(text, out int limit) && limit > 0 ? limit : null;

    /// <summary>
    /// A selection starting with the warning sign is stored as "", which counts as unassigned.
    /// </summary>
    internal static string NormalizeSelectedStage(string selected) =>
        selected.StartsWith('⚠') ? "" : selected;

    internal static bool RenameStage(IList<(string Name, int? WipLimit)> stages,
        IList<(string Label, string Stage)> steps, int index, string newName) {
        if (!IsInRange(stages, index)) return false;
        string oldName = stages[index].Name;
        string updated = newName ?? "";
        // Steps are matched on the old name before the column is overwritten, so steps that named
        // the column by its old name now name it by the new one.
        for (int i = 0; i < steps.Count; i++)
            if (steps[i].Stage == oldName)
                steps[i] = (steps[i].Label, updated);
        stages[index] = (updated, stages[index].WipLimit);
        return true;
    }

    internal static bool UpdateWipLimit(IList<(string Name, int? WipLimit)> stages, int index, string text) {
        if (!IsInRange(stages, index)) return false;
        stages[index] = (stages[index].Name, ParseWipLimit(text));
        return true;
    }

    internal static bool RemoveStage(IList<(string Name, int? WipLimit)> stages,
        IList<(string Label, string Stage)> steps, int index) {
        if (!IsInRange(stages, index)) return false;
        string removed = stages[index].Name;
        stages.RemoveAt(index);
        for (int i = 0; i < steps.Count; i++)
            if (steps[i].Stage == removed)
                steps[i] = (steps[i].Label, "");
        return true;
    }

    internal static bool UpdateStepLabel(IList<(string Label, string Stage)> steps, int index, string label) {
        if (!IsInRange(steps, index)) return false;
        steps[index] = (label ?? "", steps[index].Stage);
        return true;
    }

    internal static bool UpdateStepStage(IList<(string Label, string Stage)> steps, int index, string selected) {
        if (!IsInRange(steps, index)) return false;
        steps[index] = (steps[index].Label, NormalizeSelectedStage(selected ?? ""));
        return true;
    }

    internal static bool MoveItem<T>(IList<T> items, int from, int insertAt) {
        if (!IsInRange(items, from)) return false;
        T item = items[from];
        items.RemoveAt(from);
        // The insert position refers to the list after removal: moving A from 0 to 5 in [A,B,C]
        // clamps to 2 and gives [B,C,A].
        items.Insert(Math.Clamp(insertAt, 0, items.Count), item);
        return true;
    }

    internal static DodEditorCommit BuildCommitResult(
        IEnumerable<(string Name, int? WipLimit)> stages,
        IEnumerable<(string Label, string Stage)> steps) {
        var allStages = stages.ToList();
        var allSteps = steps.ToList();

        // Names that are empty or only whitespace do not count as columns.
        if (allStages.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList().Count == 0)
            return new DodEditorCommit(DodEditorCommitError.NoStages, null);

        // Every step is checked here, even ones with blank labels that are dropped below.
        if (allSteps.Any(s => string.IsNullOrEmpty(s.Stage)))
            return new DodEditorCommit(DodEditorCommitError.UnassignedSteps, null);

        // Names are kept untrimmed, and duplicates stay in the list.
        var stageNames = allStages.Select(s => s.Name).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // A column name repeated with a limit keeps the first column's limit, for example two
        // "Doing" columns limited to 3 and 5 give Doing = 3.
        var wipDict = allStages
            .Where(s => s.WipLimit > 0 && !string.IsNullOrWhiteSpace(s.Name))
            .DistinctBy(s => s.Name)
            .ToDictionary(s => s.Name, s => s.WipLimit!.Value);
        var dodSteps = allSteps
            .Where(s => !string.IsNullOrWhiteSpace(s.Label))
            .Select(s => new DodStepTemplate(s.Label.Trim(), s.Stage))
            .ToList();

        // The limit map is null rather than empty when no column has a positive limit.
        return new DodEditorCommit(DodEditorCommitError.None,
            new DodEditorResult(stageNames, wipDict.Count > 0 ? wipDict : null, dodSteps));
    }

    private static bool IsInRange<T>(ICollection<T> items, int index) => index >= 0 && index < items.Count;
}
