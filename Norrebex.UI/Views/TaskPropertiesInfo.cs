using System;
using System.Collections.Generic;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// Snapshot of a task's properties as shown by the task-properties popup.
/// </summary>
internal sealed record TaskPropertiesInfo(
    string Name,
    NorrebexStatus EffectiveStatus,
    DateTime Created,
    DateTime Modified,
    IReadOnlyList<string> Projects,
    IReadOnlyList<string> RelatedTasks,
    // The episode the user acts on, and the task's timeline; null when absent.
    StatusEpisode? OpenEpisode,
    TaskTimeline? Timeline,
    // Where the task's signal originates; null when not known.
    string? BlockerLabel,
    bool ShowsSignal);
