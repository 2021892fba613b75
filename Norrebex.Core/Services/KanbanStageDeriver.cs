using Norrebex.Core.Models;

namespace Norrebex.Core.Services;

/// <summary>
/// Pure derivation rules shared by materialization, note edits and the
/// retro-derive action: a task's kanban stage and a DoD step's
/// Green/Orange/White light, computed from the step rows.
/// </summary>
public static class KanbanStageDeriver
{
    /// <summary>Derives a task's stage. Steps arrive sorted by position ascending. High-water mark:
    /// a done step extends progress to at least its own stage, never retreats. A blocked or pending
    /// step holds at the current high-water. All-resolved (done or canceled) → the final stage. No
    /// steps → the profile's first stage; an empty profile → an empty string for the task to hold.</summary>
    public static string DeriveStage(IList<string> stages, IList<DodStep> steps)
    {
        // Checked before steps so that stages[0] below is always in range.
        if (stages.Count == 0)
            return string.Empty;
        if (steps.Count == 0)
            return stages[0];

        // Progress starts at the first stage; a done step whose stage is absent from the profile
        // gives index -1 and never raises it.
        var high = stages[0];
        foreach (var step in steps)
        {
            if (step.IsCanceled)
                continue;
            // Stops at the first step not done, so done steps after a blocked one do not advance
            // the stage: done, pending, done over stages A,B,C stays at the first step's stage.
            if (!step.IsDone)
                break; // a blocked or pending step holds the high-water mark
            var idx = stages.IndexOf(step.Stage);
            if (idx > stages.IndexOf(high))
                high = step.Stage;
        }

        // Resolution overrides the high-water, so all-canceled steps also land on the final stage.
        var allResolved = steps.All(s => s.IsDone || s.IsCanceled);
        return allResolved ? stages[^1] : high;
    }

    /// <summary>Derives a step's light from the step states: any blocked → Orange; all done or
    /// canceled → Green; any done → Green; none → White.</summary>
    public static NorrebexStatus DeriveStatus(IList<DodStep> steps)
    {
        if (steps.Any(s => s.IsBlocked))
            return NorrebexStatus.Orange;
        // The count check keeps an empty list from reading as all resolved, since All is true on
        // no elements; empty falls through to White.
        if (steps.Count > 0 && steps.All(s => s.IsDone || s.IsCanceled))
            return NorrebexStatus.Green;
        // One done step already shows Green even with pending steps left.
        return steps.Any(s => s.IsDone) ? NorrebexStatus.Green : NorrebexStatus.White;
    }
}
