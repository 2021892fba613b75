using System;
using System.Collections.Generic;
using System.Linq;

namespace Norrebex.UI.Views
{
    /// <summary>
    /// Pure view‑model helpers for KanbanBoardView.
    /// </summary>
    internal static class KanbanBoardLogic
    {
        internal static KanbanKpis CalculateKpis(
            IReadOnlyList<string> stages,
            IReadOnlyList<Norrebex.Core.Models.Task> cards,
            DateTime utcNow)
        {
            // With no cards, Average would throw on an empty sequence, so the empty KPI result is
            // returned first.
            if (stages.Count == 0 || cards.Count == 0) return KanbanKpis.Empty;

            var firstStage = stages[0];
            var lastStage = stages[^1];

            // With a single‑stage column set there is no "middle", so
            // every card is treated as mid‑flight.
            var midFlightCount = stages.Count <= 1
                ? cards.Count
                : cards.Count(c =>
                {
                    var stage = DeriveStage(stages, c);
                    // Only the first and last stage are excluded, so a card whose derived stage
                    // matches neither, including a stage name not in the list, still counts as
                    // mid-flight.
                    return stage != firstStage && stage != lastStage;
                });

            // Ages are clamped at 0 so a card whose CreatedDate is later than utcNow cannot pull
            // the average below zero, e.g. ages 4.5 and -1 days give 2.25, not 1.75.
            var avgAgeDays = cards.Average(c => Math.Max(0, (utcNow - c.CreatedDate).TotalDays));
            var blockedCount = cards.Count(c =>
                Norrebex.Core.Services.KanbanStageDeriver.DeriveStatus(
                    Norrebex.Core.Models.DodStep.ParseList(c.DodStepsJson)) == Norrebex.Core.Models.NorrebexStatus.Blocked);
            return new KanbanKpis(HasCards: true, midFlightCount, avgAgeDays, blockedCount);
        }

        // Delegates to the shared stage matcher in Norrebex.Core.
        internal static string DeriveStage(IReadOnlyList<string> stages, Norrebex.Core.Models.Task card)
            => Norrebex.Core.Services.KanbanStageDeriver.DeriveStage(
                stages.ToList(),
                Norrebex.Core.Models.DodStep.ParseList(card.DodStepsJson));

        // Finds the index of the progress-bar "frontier" — the first step that is
        // active and not yet done. Returns -1 when there is none.
        internal static int FindFrontierIndex(IReadOnlyList<Norrebex.Core.Models.DodStep> steps)
        {
            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i].IsActive && !steps[i].IsDone) return i;
            }
            return -1;
        }

        // Truncates a blocker reason to maxLength characters, appending an ellipsis.
        internal static string TruncateBlockerReason(string reason, int maxLength = 32)
            => reason.Length <= maxLength ? reason : reason.Substring(0, maxLength) + "...";

        // Derives the condensed progress-bar meta: the count of done steps, the count of
        // active steps and the whole days since createdDate, clamped at 0.
        internal static KanbanProgressMeta CalculateProgressMeta(
            IReadOnlyList<Norrebex.Core.Models.DodStep> steps, DateTime createdDate, DateTime utcNow)
        {
            var doneCount = steps.Count(s => s.IsDone);
            var activeCount = steps.Count(s => s.IsActive);
            // The cast truncates toward zero before the clamp, so 2.9 days shows as 2 and any
            // future createdDate shows as 0.
            var ageDays = Math.Max(0, (int)(utcNow - createdDate).TotalDays);
            return new KanbanProgressMeta(doneCount, activeCount, ageDays);
        }

        // Pairs the step's state with whether the step is the frontier.
        internal static KanbanProgressSegment GetProgressSegment(
            Norrebex.Core.Models.DodStep step, int index, int frontierIndex)
        {
            return new KanbanProgressSegment(step.State, IsFrontier: index == frontierIndex);
        }

        internal static string? GetBlockerReason(IReadOnlyList<Norrebex.Core.Models.DodStep> steps)
        {
            var firstBlocked = steps.FirstOrDefault(s => s.IsBlocked);
            // A blocked step with a null or empty reason yields null rather than an empty label;
            // later blocked steps are not consulted.
            if (firstBlocked?.BlockerReason is { Length: > 0 } reason)
            {
                return TruncateBlockerReason(reason);
            }
            return null;
        }

        // The card count over the WIP limit, clamped to [0,1]. Returns 0 when wip <= 0 so
        // an unset limit never divides by zero.
        internal static double WipFillRatio(int cardCount, int wip)
        {
            // A full or overfull column reads as 1.0, e.g. 7 cards against a limit of 5 gives 1.0
            // and 3 against 5 gives 0.6.
            return wip > 0 ? Math.Clamp((double)cardCount / wip, 0.0, 1.0) : 0.0;
        }

        /// <summary>
        /// The board's stages: its profile's, or, when the profile is gone, the copy the board
        /// took when it was made (a JSON array of names).
        /// </summary>
        internal static List<string> ResolveStages(Norrebex.Core.Models.KanbanProfile? profile, string? stagesSnapshot)
        {
            if (profile is not null) return profile.Stages.ToList();
            return string.IsNullOrWhiteSpace(stagesSnapshot)
                ? new List<string>()
                : System.Text.Json.JsonSerializer.Deserialize<List<string>>(stagesSnapshot) ?? new List<string>();
        }

        /// <summary>
        /// Whether a card in <paramref name="sourceStage"/> may be dragged to
        /// <paramref name="targetStage"/>. A card's stage follows its steps, so a move is only a
        /// request to approve the steps of the stages it passes: it goes forward only, into a
        /// column under its WIP limit, and needs a step the advance dialog can approve. A blocked
        /// step at or before the card's own stage holds the card until it is resolved on the card.
        /// </summary>
        internal static KanbanMoveCheck CheckMove(
            IReadOnlyList<string> stages,
            IReadOnlyDictionary<string, int>? wipLimits,
            int targetCardCount,
            IReadOnlyList<Norrebex.Core.Models.DodStep> steps,
            string sourceStage,
            string targetStage)
        {
            var list = stages.ToList();
            var sourceIndex = list.IndexOf(sourceStage);
            if (sourceIndex < 0 || list.IndexOf(targetStage) <= sourceIndex) return KanbanMoveCheck.NotForward;
            if (wipLimits is not null && wipLimits.TryGetValue(targetStage, out var limit) && limit > 0 && targetCardCount >= limit)
                return KanbanMoveCheck.WipLimitReached;
            if (steps.Any(s => s.IsBlocked && list.IndexOf(s.Stage) <= sourceIndex)) return KanbanMoveCheck.Blocked;
            var relevant = KanbanDodAdvanceLogic.GetRelevantStages(list, sourceStage, targetStage);
            return KanbanDodAdvanceLogic.GetPendingIndices(steps, relevant).Count == 0
                ? KanbanMoveCheck.NothingToApprove
                : KanbanMoveCheck.Allowed;
        }
    }

    /// <summary>The answer to a card move on the board; anything but Allowed refuses it.</summary>
    internal enum KanbanMoveCheck
    {
        Allowed,
        /// <summary>The target is the card's own stage or an earlier one.</summary>
        NotForward,
        WipLimitReached,
        /// <summary>A blocked step holds the card in its stage.</summary>
        Blocked,
        /// <summary>No step of the passed stages is left open, so approving changes nothing.</summary>
        NothingToApprove,
    }
}
