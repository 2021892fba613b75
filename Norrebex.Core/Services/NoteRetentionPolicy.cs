using System.Globalization;
using Norrebex.Core.Models;

namespace Norrebex.Core.Services;

/// <summary>
/// Pure retention selection for note snapshots. Tiers:
///   manual  — manual saves are always kept when RetentionManualForever is set
///   hot     — not older than now - RetentionHotHours: always kept
///   recent  — the RetentionRecentCount newest: always kept
///   daily   — strictly later than now - RetentionDailyDays: newest per calendar day kept
///   weekly  — strictly later than now - RetentionWeeklyDays: newest per ISO week kept
///   monthly — anything older: newest per calendar month kept
/// </summary>
public static class NoteRetentionPolicy
{
    public static List<int> ComputeSnapshotsToPrune(
        IReadOnlyList<NoteSnapshot> snapshots,
        AppSettings settings,
        DateTime now)
    {
        // Hot snapshots must be strictly older than the cutoff to be eligible for pruning. With 24
        // hours, a snapshot exactly 24 hours old is still kept.
        DateTime hotCutoff = now.AddHours(-settings.RetentionHotHours);

        HashSet<int> recentIds = [.. snapshots
            .OrderByDescending(s => s.Timestamp)
            .Take(settings.RetentionRecentCount)
            .Select(s => s.Id)];

        // Hot-tier and recent-count snapshots are removed before tiering, so they never appear in
        // any group and cannot be the one kept per day, week or month.
        List<NoteSnapshot> eligible = [.. snapshots
            .Where(s => !(s.IsManualSave && settings.RetentionManualForever)
                && s.Timestamp < hotCutoff
                && !recentIds.Contains(s.Id))
            .OrderByDescending(s => s.Timestamp)];

        List<int> prune = [];

        DateTime dailyCutoff = now.AddDays(-settings.RetentionDailyDays);
        prune.AddRange(KeepNewestPerGroup(eligible
            .Where(s => s.Timestamp > dailyCutoff)
            .GroupBy(s => s.Timestamp.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));

        // If RetentionWeeklyDays is not larger than RetentionDailyDays, this band is empty and
        // older snapshots fall straight to monthly grouping.
        DateTime weeklyCutoff = now.AddDays(-settings.RetentionWeeklyDays);
        prune.AddRange(KeepNewestPerGroup(eligible
            .Where(s => s.Timestamp <= dailyCutoff && s.Timestamp > weeklyCutoff)
            .GroupBy(s => IsoWeek(s.Timestamp))));

        // Monthly keys come from Timestamp, while the daily key uses Timestamp.Date. Both give the
        // same calendar bucket, e.g. 2026-03-31 23:59 groups under "2026-03".
        prune.AddRange(KeepNewestPerGroup(eligible
            .Where(s => s.Timestamp <= weeklyCutoff)
            .GroupBy(s => s.Timestamp.ToString("yyyy-MM", CultureInfo.InvariantCulture))));

        return prune;
    }

    /// <summary>Ids of every snapshot in each group except the group's newest.</summary>
    private static IEnumerable<int> KeepNewestPerGroup(IEnumerable<IGrouping<string, NoteSnapshot>> groups)
    {
        foreach (var group in groups)
        {
            // Of two snapshots with equal timestamps, which one survives depends on the sort
            // order, not on Id.
            foreach (var snapshot in group.OrderByDescending(s => s.Timestamp).Skip(1))
            {
                yield return snapshot.Id;
            }
        }
    }

    /// <summary>"2026-W14" keyed by the ISO week of <paramref name="dt"/> — distinct from calendar months.</summary>
    private static string IsoWeek(DateTime dt)
        => $"{ISOWeek.GetYear(dt)}-W{ISOWeek.GetWeekOfYear(dt):D2}";
}
