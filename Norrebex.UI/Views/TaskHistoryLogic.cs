using System.Globalization;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// Turns a task's changelog into the timeline it reports: for each status, how long
/// it ran and who was waited on during it.
/// </summary>
/// <remarks>
/// Pure: it reads the episode rows and the status changelog the caller hands it, and
/// returns rows to draw. When the record's earliest states cannot be accounted for,
/// the timeline says so rather than hiding it.
/// </remarks>
internal static class TaskHistoryLogic
{
    /// <summary>Dates are day-month ordinal ("20 Jun 2025").</summary>
    private const string DayMonthYear = "d MMM yyyy";
    private const string DayMonth = "d MMM";

    /// <summary>
    /// Builds the whole history, most recent state first.
    /// </summary>
    /// <param name="created">When the record was opened, UTC.</param>
    /// <param name="currentStatus">The live record's status.</param>
    /// <param name="changes">The status changelog, oldest first — it is the spine.</param>
    /// <param name="episodes">Every episode, completed and open.</param>
    /// <param name="now">The present, UTC — the end used for the current state's length.</param>
    /// <param name="zone">The display zone; defaults to the machine's.</param>
    internal static TaskTimeline BuildTimeline(DateTime created, NorrebexStatus currentStatus,
        IReadOnlyList<StatusChange> changes, IReadOnlyList<StatusEpisode> episodes,
        DateTime now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var pending = episodes.OrderBy(e => e.StartedAt).ThenBy(e => e.Id).ToList();
        var spans = new List<Span>();
        // Any backfilled episode means some history was filled in afterwards, so the timeline is
        // flagged from the start.
        var changed = episodes.Any(e => e.Backfilled);

        // Each span takes the earliest unused episode of its own status, so a status
        // without an episode simply gets none.
        if (changes.Count == 0)
        {
            // No changelog: one state since the record opened.
            if (currentStatus == NorrebexStatus.Info)
                spans.Add(new Span(NorrebexStatus.Info, created, null, null, FromCreation: true));
            else
            {
                var open = TakeEpisode(pending, currentStatus);
                spans.Add(new Span(currentStatus, open?.StartedAt, null, open));
                // There is no changelog, so how the record reached its status is unknown. If no
                // episode matches, Start stays null and the entry has blank dates and duration.
                changed = true;
            }
        }
        else
        {
            // Opened as Info, then moved to the first recorded status.
            if (changes[0].From == NorrebexStatus.Info)
                spans.Add(new Span(NorrebexStatus.Info, created, changes[0].ChangedAt, null, FromCreation: true));
            else
            {
                // The record was opened as Info, but the first recorded change starts from another
                // status. So at least one earlier move went unrecorded.
                changed = true;
                var episode = TakeEpisode(pending, changes[0].From);
                // Without an episode this span has no known start, so it is left out instead of
                // being shown undated.
                if (episode != null)
                    spans.Add(new Span(changes[0].From, episode.StartedAt, changes[0].ChangedAt, episode));
            }

            // Each recorded status runs until the next one.
            for (var i = 0; i < changes.Count; i++)
            {
                // Only the last change has no end, which makes it the current state.
                DateTime? end = i + 1 < changes.Count ? changes[i + 1].ChangedAt : null;
                spans.Add(new Span(changes[i].To, changes[i].ChangedAt, end, TakeEpisode(pending, changes[i].To)));
            }
        }

        // Resolved once rather than per row.
        var culture = DisplayCulture();
        // Reversed only after every span has taken its episode, so episodes are still paired with
        // spans oldest first; the reversal only changes display order.
        spans.Reverse();
        var entries = new List<TimelineEntry>();
        entries.AddRange(spans.Select(s => ToEntry(s, now, zone!, culture)));
        return new TaskTimeline(new ReadOnlyListView<TimelineEntry>(entries), changed);
    }

    /// <summary>
    /// The label naming how many of the episodes were blocked, singular at one.
    /// Null when none of them was.
    /// </summary>
    internal static string? BlockerCountLabel(IReadOnlyCollection<StatusEpisode> episodes)
    {
        // Only Blocked episodes count. Stopped ones do not.
        var blockers = episodes.Count(e => e.Status == NorrebexStatus.Blocked);
        return blockers switch
        {
            0 => null,
            1 => Language.PropertiesBlockerOne,
            _ => Language.PropertiesBlockerMany(blockers)
        };
    }

    /// <summary>A timestamp in the display zone, ordinal like every other date here.</summary>
    internal static string FormatDate(DateTime utc, TimeZoneInfo? zone = null)
        => ToZone(utc, zone ?? TimeZoneInfo.Local).ToString(DayMonthYear, DisplayCulture());

    /// <summary>
    /// What an operator wrote into a status's description fields, as rows. Blank fields
    /// are left out.
    /// </summary>
    internal static List<TimelineField> DescribeFields(StatusEpisode episode, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var culture = DisplayCulture();
        var lines = new List<TimelineField>();

        // Stopped episodes have their own fields and never show the waiting or follow-up rows.
        if (episode.Status == NorrebexStatus.Stopped)
        {
            Field("whyStopped", Language.PropertiesWhyStopped);
            Field("situation", Language.PropertiesSituation);
            Field("wouldWorkIf", Language.PropertiesWouldWorkIf);
            return lines;
        }

        Field("waitingFor", Language.PropertiesWaitingFor);
        if (episode.IsOpen)
        {
            // An open episode with no follow-up yet says so, muted, rather than
            // leaving the "last followed up" row out.
            lines.Add(episode.LastFollowUp is { } f
                ? new TimelineField(Language.PropertiesLastFollowedUp, ToZone(f, zone).ToString(DayMonthYear, culture))
                : new TimelineField(Language.PropertiesLastFollowedUp, Language.PropertiesNotYet, Muted: true));
            // The open and closed cases read the same key under different labels: what would
            // unblock it versus what did.
            Field("unblocks", Language.PropertiesUnblocks);
        }
        else
        {
            Field("unblocks", Language.PropertiesUnblockedBy);
            if (episode.FollowUps.Count > 0)
                lines.Add(new TimelineField(Language.PropertiesFollowedUp,
                    string.Join(", ", episode.FollowUps.Select(f => ToZone(f, zone).ToString(DayMonthYear, culture)))));
        }

        return lines;

        void Field(string key, string label)
        {
            if (!string.IsNullOrWhiteSpace(episode.Field(key)))
                lines.Add(new TimelineField(label, episode.Field(key)));
        }
    }

    /// <summary>Takes the earliest unused episode of the given status out of the pending list.</summary>
    private static StatusEpisode? TakeEpisode(List<StatusEpisode> pending, NorrebexStatus status)
    {
        // The list is sorted by start time and then by Id, so Find returns the earliest unused
        // episode of that status. Removing it means no episode is ever given to two spans.
        var episode = pending.Find(e => e.Status == status);
        if (episode != null)
            pending.Remove(episode);
        return episode;
    }

    /// <summary>One span rendered as a timeline entry: its dates, its length, its fields.</summary>
    private static TimelineEntry ToEntry(Span span, DateTime now, TimeZoneInfo zone, CultureInfo culture)
    {
        var current = span.End == null;
        var fields = span.Episode == null ? new List<TimelineField>() : DescribeFields(span.Episode, zone);
        if (span.Start is not { } started)
            return new TimelineEntry(span.Status, current, Language.StateName(span.Status), "", "", fields);

        var begin = ToZone(started, zone);
        string dates;
        // The span since creation shows only its start date, even when it has an end.
        if (span.FromCreation)
            dates = begin.ToString(DayMonthYear, culture);
        else if (span.End is { } finished)
            dates = FormatRange(begin, ToZone(finished, zone), culture);
        else
            dates = Language.PropertiesSince(begin.ToString(DayMonthYear, culture));

        // The length counts whole days, and an open span runs until now. For example, 47 hours
        // gives 1 day, and 36 hours after a change gives "1 day" too.
        var length = FormatLength((span.End ?? now) - started);
        return new TimelineEntry(span.Status, current, Language.StateName(span.Status), dates,
            current ? Language.DurationNow(length) : length, fields);
    }

    /// <summary>
    /// A single date when the span began and ended on the same day; otherwise a range
    /// whose start drops the year when both ends share it.
    /// </summary>
    private static string FormatRange(DateTime start, DateTime end, CultureInfo culture)
    {
        var tail = end.ToString(DayMonthYear, culture);
        // Compared after conversion, so "same day" means the same calendar day in the display
        // zone.
        if (start.Date == end.Date)
            return tail;
        // 5 Jun 2025 to 20 Jun 2025 shows as "5 Jun → 20 Jun 2025". 28 Dec 2024 to 3 Jan 2025
        // keeps both years.
        var head = start.ToString(start.Year == end.Year ? DayMonth : DayMonthYear, culture);
        return head + " → " + tail;
    }

    /// <summary>A span's length in whole days: "2 days", "1 day", or less than a day.</summary>
    private static string FormatLength(TimeSpan length) => length.Days switch
    {
        >= 2 => Language.DurationDays(length.Days),
        1 => Language.DurationOneDay,
        _ => Language.DurationLessThanADay
    };

    /// <summary>
    /// The value is stamped as UTC whatever its Kind, so the conversion always treats stored times
    /// as UTC.
    /// </summary>
    private static DateTime ToZone(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    private sealed record Span(NorrebexStatus Status, DateTime? Start, DateTime? End,
        StatusEpisode? Episode, bool FromCreation = false);

    /// <summary>The current UI language's culture, falling back to the invariant one.</summary>
    private static CultureInfo DisplayCulture()
    {
        // An unknown language name throws here, and the timeline then falls back to invariant
        // formatting.
        try { return CultureInfo.GetCultureInfo(Language.CurrentLanguage); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
