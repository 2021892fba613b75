#nullable enable

namespace Norrebex.UI.Views;

/// <summary>Where a task-list click should go: the project to navigate to, an optional task to select
/// plus how to open it. Pure record so the routing is testable without a UI tree.</summary>
internal sealed record ProjectOpenRequest(int ProjectId, int? TaskId, bool Archived, string? Tab = null);
