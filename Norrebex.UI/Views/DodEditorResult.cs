using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// What the DoD editor saves: the stage names in order, the WIP limits (null when none is set)
/// and the steps.
/// </summary>
internal sealed record DodEditorResult(List<string> Stages, Dictionary<string, int>? WipLimits, List<DodStepTemplate> Steps);

/// <summary>
/// Which states the advance dialog offers a pending step. Once a later pending step is done, the
/// step can only be marked done as well.
/// </summary>
internal readonly record struct DodAdvanceOptionState(
    bool HasDoneAfter, bool CanSetUndone, bool CanSetDone, bool CanSetBlocked, bool CanSetCanceled);
