/*
 * Works out which definition-of-done steps must be settled when a card moves forward across
 * stages, and what each of those steps may still become. GetRelevantStages picks the stages the
 * move enters. GetPendingIndices turns those into an ascending list of step indices.
 * GetOptionState, CanConfirm and GetPriorUndonePendingIndices then read steps through that index
 * list. CloneSteps returns new step objects, so edits to them leave the originals unchanged.
 */
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

internal static class KanbanDodAdvanceLogic
{
    internal static List<DodStep> CloneSteps(IEnumerable<DodStep> steps)
    {
        return steps.Select(s => new DodStep
        {
            Label = s.Label,
            Stage = s.Stage,
            State = s.State,
            BlockerReason = s.BlockerReason,
            BlockerNote = s.BlockerNote,
        }).ToList();
    }

    internal static HashSet<string> GetRelevantStages(IList<string> stages, string sourceStage, string targetStage)
    {
        var sourceIndex = stages.IndexOf(sourceStage);
        var targetIndex = stages.IndexOf(targetStage);
        // An unknown stage, or a move that stays put or goes backward, yields an empty set, so no
        // step becomes pending.
        if (sourceIndex < 0 || targetIndex < 0 || targetIndex <= sourceIndex)
            return [];

        // Takes the stages after the source up to and including the target: for stages A,B,C,D
        // moving A to C, this keeps B and C.
        return stages.Skip(sourceIndex + 1).Take(targetIndex - sourceIndex).ToHashSet();
    }

    internal static List<int> GetPendingIndices(IReadOnlyList<DodStep> steps, IReadOnlySet<string> relevantStages)
    {
        var candidateSet = steps
            .Select((step, index) => (step, index))
            .Where(x => relevantStages.Contains(x.step.Stage) && !x.step.IsDone && !x.step.IsCanceled)
            .Select(x => x.index)
            .ToHashSet();

        return candidateSet
            .Where(index => Enumerable.Range(0, index).All(previous => steps[previous].IsDone || steps[previous].IsCanceled || candidateSet.Contains(previous)))
            .OrderBy(index => index)
            .ToList();
    }

    internal static DodAdvanceOptionState GetOptionState(
        IReadOnlyList<DodStep> steps,
        IReadOnlyList<int> pendingIndices,
        int position)
    {
        if (position < 0 || position >= pendingIndices.Count)
            return new DodAdvanceOptionState(false, false, false, false, false);

        // Once a later pending step is already done, this step can no longer be left pending, so
        // Done is the only state it may still take.
        var hasDoneAfter = pendingIndices.Skip(position + 1).Any(index => steps[index].IsDone);
        return new DodAdvanceOptionState(hasDoneAfter, !hasDoneAfter, true, !hasDoneAfter, !hasDoneAfter);
    }

    internal static bool ShouldClearBlocker(DodStepState state) => state != DodStepState.Blocked;

    internal static bool CanConfirm(IReadOnlyList<DodStep> steps, IReadOnlyList<int> pendingIndices) =>
        pendingIndices.Count > 0 && pendingIndices.Any(index => steps[index].IsDone || steps[index].IsCanceled || steps[index].IsBlocked);

    internal static List<int> GetPriorUndonePendingIndices(
        IReadOnlyList<DodStep> steps,
        IReadOnlyList<int> pendingIndices,
        int position) =>
        pendingIndices
            .Take(Math.Clamp(position, 0, pendingIndices.Count))
            .Where(index => steps[index].State == DodStepState.Undone)
            .ToList();
}
