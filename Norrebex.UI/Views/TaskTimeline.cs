using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// One row of a status's description: a label and its value, muted when the value
/// stands in for something not yet recorded.
/// </summary>
internal sealed record TimelineField(string Label, string Value, bool Muted = false);

/// <summary>
/// One status section: how long it ran, followed by what happened during that span
/// (who was waited on, since when, what was needed, what unblocked it).
/// </summary>
internal sealed record TimelineEntry(
    NorrebexStatus Status, bool IsCurrent,
    string StateName, string Dates, string Duration,
    IReadOnlyList<TimelineField> Fields);

/// <summary>
/// The whole history, most recent state first, and whether earlier states went unrecorded.
/// </summary>
internal sealed record TaskTimeline(IReadOnlyList<TimelineEntry> Entries, bool EarlierNotRecorded);
