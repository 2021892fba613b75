namespace Norrebex.Core.Export;

/// <summary>
/// What one package-status episode captured: its grade and window, the form snapshot taken at
/// that grade, and the follow-up nodes seen during it.
/// </summary>
public sealed record PackageStatusEpisode(
    int Status,
    string StartedAt,
    string? EndedAt,
    string Fields,
    string FollowUps,
    bool Backfilled);
