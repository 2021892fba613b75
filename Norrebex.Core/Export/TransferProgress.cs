namespace Norrebex.Core.Export;

/// <summary>
/// Where an import stands: the phase ("tasks", "history", "extensions") and how far it is into it.
/// </summary>
public sealed record ImportProgress(string Phase, int Done, int Total);

/// <summary>
/// Where an export stands; the phases are named as an import's, so both share one caption.
/// </summary>
public sealed record ExportProgress(string Phase, int Done, int Total);
