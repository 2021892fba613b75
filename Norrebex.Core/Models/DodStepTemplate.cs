namespace Norrebex.Core.Models;

/// <summary>
/// A step of a kanban profile, copied onto each new card; stored as <c>{"label", "stage"}</c>.
/// </summary>
public sealed record DodStepTemplate(string Label, string Stage);
