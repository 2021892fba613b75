/*
 * Decides how a card's DodStep list is shown and which actions each step allows, as static helpers
 * with no shared state. GetStepInteraction combines private predicates: a step is reached when
 * every earlier active step is done, and the undo, done and block rules build on that and on
 * whether later steps are done. The remaining helpers give counters, resource keys for colours,
 * and keyboard checks. ApplyStepState is the only helper that changes a step.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Avalonia.Input;

namespace Norrebex.UI.Views;

/// <summary>
/// Action flags for one step; all false when the index is out of range.
/// </summary>
internal readonly record struct StepInteraction(
    bool Reached,
    bool LaterDone,
    bool CanUndoDoneStep,
    bool CanMarkDone,
    bool CanMarkBlocked,
    bool CanInteract);

internal static class KanbanCardPanelLogic
{
    internal static DodCounter CalculateDodCounter(IReadOnlyList<DodStep> steps)
    {
        // Done counts every step, while total counts only active ones.
        int done = steps.Count(s => s.IsDone);
        int total = steps.Count(s => s.IsActive);
        return new DodCounter(done, total);
    }

    internal static bool IsBacklogStage(IReadOnlyList<string> stages, IReadOnlyList<DodStep> steps)
    {
        // With no stages this compares the derived stage against the empty string.
        string first = stages.FirstOrDefault() ?? "";
        return KanbanStageDeriver.DeriveStage(stages.ToList(), steps.ToList()) == first;
    }

    internal static string GetProgressSegmentBrushKey(DodStep step)
    {
        // Blocked is checked first, so a step that is both blocked and done shows orange.
        if (step.IsBlocked)
        {
            return "NorrebexOrangeDot";
        }

        if (step.IsDone)
        {
            return "NorrebexGreenDot";
        }

        if (step.IsCanceled)
        {
            return "NorrebexRedDot";
        }

        return "BorderSubtle";
    }

    /// <summary>
    /// Gives the first active step not yet done, or -1 when the list is empty or every active step
    /// is done.
    /// </summary>
    internal static int FindProgressFrontierIndex(IReadOnlyList<DodStep> steps)
    {
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].IsActive && !steps[i].IsDone)
            {
                return i;
            }
        }

        return -1;
    }

    internal static StepInteraction GetStepInteraction(IReadOnlyList<DodStep> steps, int index)
    {
        if (index < 0 || index >= steps.Count)
        {
            return new StepInteraction(false, false, false, false, false, false);
        }

        DodStep step = steps[index];
        bool reached = IsStepReached(steps, index);
        bool laterDone = HasLaterDoneStep(steps, index);
        bool canUndoDoneStep = CanUndoDoneStep(step, laterDone);
        bool canMarkDone = CanMarkDone(step, reached);
        // Blocking looks only at later active done steps, while undo looks at any later done step.
        bool canMarkBlocked = CanMarkBlocked(step, reached, canUndoDoneStep, HasLaterActiveDoneStep(steps, index));
        bool canInteract = CanInteract(step, reached);

        return new StepInteraction(reached, laterDone, canUndoDoneStep, canMarkDone, canMarkBlocked, canInteract);
    }

    private static bool IsStepReached(IReadOnlyList<DodStep> steps, int index)
    {
        // Index 0 is always reached; inactive steps are skipped, so [done, inactive undone, X]
        // still reaches X.
        return index == 0 || !steps.Take(index).Where(s => s.IsActive).Any(s => !s.IsDone);
    }

    private static bool HasLaterDoneStep(IReadOnlyList<DodStep> steps, int index)
    {
        return steps.Skip(index + 1).Any(s => s.IsDone);
    }

    private static bool HasLaterActiveDoneStep(IReadOnlyList<DodStep> steps, int index)
    {
        return steps.Skip(index + 1).Where(s => s.IsActive).Any(s => s.IsDone);
    }

    private static bool CanUndoDoneStep(DodStep step, bool laterDone)
    {
        return step.IsDone && !laterDone;
    }

    private static bool CanMarkDone(DodStep step, bool reached)
    {
        // A blocked step can be marked done even when it is not reached.
        if (step.IsBlocked)
        {
            return true;
        }

        return !step.IsDone && !step.IsCanceled && reached;
    }

    private static bool CanMarkBlocked(DodStep step, bool reached, bool canUndoDoneStep, bool laterActiveDone)
    {
        // A done step may be blocked only when no later step is done.
        if (step.IsDone)
        {
            return canUndoDoneStep;
        }

        if (step.IsBlocked)
        {
            return true;
        }

        return !step.IsCanceled && reached && !laterActiveDone;
    }

    private static bool CanInteract(DodStep step, bool reached)
    {
        // Blocked or canceled steps stay interactive when not reached.
        return reached || step.IsBlocked || step.IsCanceled;
    }

    internal static bool ShouldClearBlocker(DodStepState nextState)
    {
        return nextState is DodStepState.Undone or DodStepState.Done;
    }

    internal static void ApplyStepState(DodStep step, DodStepState nextState)
    {
        // State is set before the blocker fields are cleared.
        step.State = nextState;
        if (!ShouldClearBlocker(nextState))
        {
            return;
        }

        step.BlockerReason = null;
        step.BlockerNote = null;
    }

    internal static List<DodStep> BuildInitialSubtaskSteps(IEnumerable<DodStepTemplate>? templates)
    {
        // Null templates give an empty list; each new step starts Undone.
        return templates?.Select(t => new DodStep
        {
            Label = t.Label,
            Stage = t.Stage,
            State = DodStepState.Undone,
        }).ToList() ?? new List<DodStep>();
    }

    internal static string? NormalizeBlockerText(string? text)
    {
        // Whitespace-only text becomes null.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    internal static bool ShouldDismissBlockerEditor(Key key, bool acceptEnter)
    {
        // Escape always dismisses; Enter dismisses only when acceptEnter is true.
        return key == Key.Escape || (acceptEnter && key == Key.Enter);
    }

    internal static string GetStepLabelForegroundKey(DodStep step)
    {
        return (step.IsDone || step.IsCanceled) ? "FgMuted" : "FgPrimary";
    }

    internal static string? GetBlockerBackgroundKey(DodStep step)
    {
        return step.IsBlocked ? "NorrebexOrangeBg" : null;
    }
}
