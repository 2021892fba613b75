namespace Norrebex.Core.Models;

/// <summary>What a status episode's key field <i>means</i> depends on the status it was recorded
/// in. In <see cref="NorrebexStatus.Red"/> it is the blocker ("Why are we stopped?"); in every other
/// status it is "Waiting for". The field <i>names</i> stay fixed; only the <i>meaning</i> is
/// status-dependent.</summary>
public static class StatusEpisodeFields
{
    /// <summary>The field every status except Red is keyed on — "Waiting for".</summary>
    public const string WaitingFor = "waitingFor";
    /// <summary>Who benefits when this episode resolves.</summary>
    public const string Unblocks = "unblocks";
    /// <summary>Why work stopped. The key field of a Red episode ("Why are we stopped?").</summary>
    public const string WhyStopped = "whyStopped";
    /// <summary>What is happening, in enough detail that a colleague catching up picks up the thread
    /// without asking the person who typed it.</summary>
    public const string Situation = "situation";
    /// <summary>What would have to be true for this to finish.</summary>
    public const string WouldWorkIf = "wouldWorkIf";

    /// <summary>The key field an episode of <paramref name="status"/> is keyed on.</summary>
    public static string KeyFieldOf(NorrebexStatus status) =>
        status == NorrebexStatus.Red ? WhyStopped : WaitingFor;
}

/// <summary>
/// One contiguous stretch of a task in a single status. While <see cref="EndedAt"/> is null this is
/// the open (current) episode.
/// </summary>
public sealed record StatusEpisode(
    /// <summary>The episode's own id.</summary>
    int Id,
    /// <summary>The id of the task this episode belongs to.</summary>
    int TaskId,
    NorrebexStatus Status,
    DateTime StartedAt,
    /// <summary>Null while this is the open (current) episode.</summary>
    DateTime? EndedAt,
    /// <summary>The episode's fields, keyed by name (<see cref="StatusEpisodeFields"/>).</summary>
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<DateTime> FollowUps,
    /// <summary>True when this episode's start was filled in afterwards rather than recorded when
    /// the status was set.</summary>
    bool Backfilled = false)
{
    /// <summary>
    /// An episode is open exactly when EndedAt is null, so closing one means setting EndedAt.
    /// HasKeyField checks the field named for this episode's own status, so a Red episode with only
    /// "Waiting for" filled has no key field, and a whitespace-only value counts as missing.
    /// LastFollowUp takes the final entry as the latest, which holds only while FollowUps is kept
    /// in time order.
    /// </summary>
    public bool IsOpen => EndedAt is null;

    /// <summary>A lookup over <see cref="Fields"/>: the key is the field's name
    /// (<see cref="StatusEpisodeFields"/>).</summary>
    public string? Field(string key) => Fields.GetValueOrDefault(key);

    /// <summary>Whether this episode carries its own key field — the blocker in
    /// <see cref="NorrebexStatus.Red"/>, "Waiting for" elsewhere.</summary>
    public bool HasKeyField =>
        !string.IsNullOrWhiteSpace(Field(StatusEpisodeFields.KeyFieldOf(Status)));

    /// <summary>The latest follow-up time for this episode, if any.</summary>
    public DateTime? LastFollowUp =>
        FollowUps.Count is 0 ? null : FollowUps[FollowUps.Count - 1];
}
