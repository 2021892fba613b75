/*
 * Checks KanbanBoardLogic.CheckMove, which decides whether a card may move between two stages. It
 * weighs per-stage WIP limits, the number already in the target column and the card's
 * definition-of-done steps. Both tests use the same three-stage board and two-step list, changing
 * only the count, the limits or a step's state.
 */
using Norrebex.Core.Models;
using Norrebex.UI.Views;

namespace Norrebex.Tests.Kanban;

public sealed class KanbanMoveRulesTests
{
    private static readonly List<string> Stages = ["Backlog", "Ready", "Doing"];

    /// <summary>
    /// One step each for Ready and Doing. Only the Ready step's state is set by the caller; Built
    /// keeps its default state.
    /// </summary>
    private static List<DodStep> Steps(DodStepState ready) =>
    [
        new() { Label = "Specified", Stage = "Ready", State = ready },
        new() { Label = "Built", Stage = "Doing" },
    ];

    [Fact]
    public void A_move_into_a_full_column_is_refused()
    {
        var limits = new Dictionary<string, int> { ["Doing"] = 2 };
        // With a limit of 2 and 1 card already in Doing there is room; with 2 the column is full,
        // so the same move is refused.
        Assert.Equal(KanbanMoveCheck.Allowed,
            KanbanBoardLogic.CheckMove(Stages, limits, 1, Steps(DodStepState.Done), "Ready", "Doing"));
        Assert.Equal(KanbanMoveCheck.WipLimitReached,
            KanbanBoardLogic.CheckMove(Stages, limits, 2, Steps(DodStepState.Done), "Ready", "Doing"));
    }

    [Fact]
    public void A_blocked_step_in_the_cards_stage_holds_it_there()
    {
        var steps = Steps(DodStepState.Done);
        // Insert at index 1 puts Reviewed between Specified and Built, in Ready, the stage the
        // card is leaving.
        steps.Insert(1, new DodStep { Label = "Reviewed", Stage = "Ready", State = DodStepState.Blocked });
        Assert.Equal(KanbanMoveCheck.Blocked, KanbanBoardLogic.CheckMove(Stages, null, 0, steps, "Ready", "Doing"));
        // A blocked step among the stages the move passes is left to the advance dialog.
        Assert.Equal(KanbanMoveCheck.Allowed,
            KanbanBoardLogic.CheckMove(Stages, null, 0, Steps(DodStepState.Blocked), "Backlog", "Ready"));
    }
}
