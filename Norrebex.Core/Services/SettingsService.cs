/*
 * Maps AppSettings to one row per key in the app_settings table, driven by a static table of
 * getter and setter pairs. Load reads every row into a dictionary and runs each setter on a fresh
 * AppSettings, so stored keys missing from the table are ignored. Save upserts every key inside
 * one transaction and stamps last_modified. Numbers are written and parsed with the invariant
 * culture and booleans as "1"/"0", so both directions must go through Text, Int and Bool for a
 * value to round-trip.
 */
using System.Globalization;
using Norrebex.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as key/value rows of <c>app_settings</c> in
/// settings.db. A key that is not stored keeps the default of <see cref="AppSettings"/>.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// Each setting's key, its stored text, and how that text is read back; a text that is
    /// missing or unreadable keeps the value the settings already hold.
    /// </summary>
    private static readonly (string Key, Func<AppSettings, string?> Get, Action<AppSettings, string?> Set)[] Keys =
    [
        ("device_id", s => s.DeviceId, (s, v) => s.DeviceId = v ?? s.DeviceId),
        ("language", s => s.Language, (s, v) => s.Language = v ?? s.Language),
        ("theme", s => s.Theme, (s, v) => s.Theme = v ?? s.Theme),
        ("file_icons", s => s.FileIcons, (s, v) => s.FileIcons = v ?? s.FileIcons),
        ("spell_check_lang", s => s.SpellCheckLang, (s, v) => s.SpellCheckLang = v ?? s.SpellCheckLang),
        ("window_width", s => Text(s.WindowWidth), (s, v) => s.WindowWidth = Int(v) ?? s.WindowWidth),
        ("window_height", s => Text(s.WindowHeight), (s, v) => s.WindowHeight = Int(v) ?? s.WindowHeight),
        ("last_project_id", s => Text(s.LastProjectId), (s, v) => s.LastProjectId = Int(v) ?? s.LastProjectId),
        ("last_task_id", s => s.LastTaskId is { } id ? Text(id) : null, (s, v) => s.LastTaskId = Int(v)),
        ("last_tab", s => s.LastTab, (s, v) => s.LastTab = v),
        ("note_history_enabled", s => Text(s.NoteHistoryEnabled), (s, v) => s.NoteHistoryEnabled = Bool(v) ?? s.NoteHistoryEnabled),
        ("retention_hot_hours", s => Text(s.RetentionHotHours), (s, v) => s.RetentionHotHours = Int(v) ?? s.RetentionHotHours),
        ("retention_recent_count", s => Text(s.RetentionRecentCount), (s, v) => s.RetentionRecentCount = Int(v) ?? s.RetentionRecentCount),
        ("retention_manual_forever", s => Text(s.RetentionManualForever), (s, v) => s.RetentionManualForever = Bool(v) ?? s.RetentionManualForever),
        ("retention_daily_days", s => Text(s.RetentionDailyDays), (s, v) => s.RetentionDailyDays = Int(v) ?? s.RetentionDailyDays),
        ("retention_weekly_days", s => Text(s.RetentionWeeklyDays), (s, v) => s.RetentionWeeklyDays = Int(v) ?? s.RetentionWeeklyDays),
    ];

    private readonly SqliteConnection _connection;

    public SettingsService(SqliteConnection settingsConnection)
    {
        _connection = settingsConnection;
    }

    public AppSettings Load()
    {
        // ToDictionary throws on a repeated key, so this relies on key being unique in
        // app_settings, which the ON CONFLICT(key) upsert in Save also requires.
        var values = _connection.Query<(string Key, string? Value)>("SELECT key, value FROM app_settings")
            .ToDictionary(r => r.Key, r => r.Value);
        var settings = new AppSettings();
        // A key with no row and a row holding NULL both reach the setter as null: most settings
        // then keep their default, but LastTaskId and LastTab become null.
        foreach (var (key, _, set) in Keys)
            set(settings, values.GetValueOrDefault(key));
        return settings;
    }

    /// <summary>Writes every setting in one transaction; a null value is stored as NULL.</summary>
    public void Save(AppSettings settings)
    {
        // If any write throws, the transaction is disposed without Commit and rolled back, so the
        // stored settings are never left half-updated.
        using var tx = _connection.BeginTransaction();
        // DbDate.UtcNowText() is evaluated once per key, so rows written by one Save can carry
        // slightly different timestamps.
        foreach (var (key, get, _) in Keys)
            _connection.Execute(
                @"INSERT INTO app_settings (key, value, last_modified) VALUES (@key, @value, @now)
                  ON CONFLICT(key) DO UPDATE SET value = excluded.value, last_modified = excluded.last_modified",
                new { key, value = get(settings), now = DbDate.UtcNowText() }, tx);
        tx.Commit();
    }

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string Text(bool value) => value ? "1" : "0";
    /// <summary>
    /// Null, empty or unparsable text gives null, e.g. "12a", so the setter keeps the current
    /// value; NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5" reads
    /// as -5.
    /// </summary>
    private static int? Int(string? text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    /// <summary>
    /// Only the exact texts written by Text(bool) are accepted; "true" or "yes" give null and leave
    /// the boolean as it was.
    /// </summary>
    private static bool? Bool(string? text) => text switch { "1" => true, "0" => false, _ => null };
}
