using Norrebex.Core.Models;
using System.Collections.Generic;

namespace Norrebex.UI.Views;

// Per-row data captured at save time (includes WipLimit)
internal readonly record struct KanbanProfileSaveState(
    bool ShouldSave,
    string? Name,
    List<string> Stages,
    Dictionary<string, int> WipLimits,
    List<DodStepTemplate> Steps);

/// <summary>
/// Carries the board profile chosen in the dialog back to the caller.
/// </summary>
internal sealed record KanbanProfileResult(KanbanProfile Profile);
