namespace Norrebex.Core.Models;

/// <summary>
/// One row of the plain status change log.
/// </summary>
public sealed record StatusChange(int Id, int TaskId, NorrebexStatus From, NorrebexStatus To, DateTime ChangedAt);
