using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrebex.Core.Models;

/// <summary>
/// One definition-of-done step of a kanban card, stored with the other steps as a JSON array in
/// <c>Tasks.dod_steps</c>: <c>[{"label", "stage", "state", "blockerReason", "blockerNote"}]</c>.
/// </summary>
public sealed class DodStep
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Label { get; set; } = "";
    /// <summary>The board stage this step belongs to; empty for a subtask's checklist item.</summary>
    public string Stage { get; set; } = "";
    public DodStepState State { get; set; }
    public string? BlockerReason { get; set; }
    public string? BlockerNote { get; set; }

    public bool IsDone => State == DodStepState.Done;
    public bool IsBlocked => State == DodStepState.Blocked;
    public bool IsCanceled => State == DodStepState.Canceled;
    /// <summary>A canceled step no longer counts towards progress.</summary>
    public bool IsActive => !IsCanceled;

    /// <summary>
    /// Reads a stored list; null or blank gives an empty list. Older rows carry <c>isDone</c> and
    /// <c>isBlocker</c> flags instead of a state; a blocker flag reads as Blocked.
    /// </summary>
    public static List<DodStep> ParseList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        var steps = new List<DodStep>();
        foreach (var node in JsonNode.Parse(json)!.AsArray())
        {
            if (node is not JsonObject o)
                continue;
            var state = o["state"]?.GetValue<int>() is { } s ? (DodStepState)s
                : o["isBlocker"]?.GetValue<bool>() == true ? DodStepState.Blocked
                : o["isDone"]?.GetValue<bool>() == true ? DodStepState.Done
                : DodStepState.Undone;
            steps.Add(new DodStep
            {
                Label = o["label"]?.GetValue<string>() ?? "",
                Stage = o["stage"]?.GetValue<string>() ?? "",
                State = state,
                BlockerReason = o["blockerReason"]?.GetValue<string>(),
                BlockerNote = o["blockerNote"]?.GetValue<string>(),
            });
        }
        return steps;
    }

    public static string Serialize(List<DodStep> steps) =>
        JsonSerializer.Serialize(steps.Select(s => new
        {
            label = s.Label,
            stage = s.Stage,
            state = (int)s.State,
            blockerReason = s.BlockerReason,
            blockerNote = s.BlockerNote,
        }), Json);
}
