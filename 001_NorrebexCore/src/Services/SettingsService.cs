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
    private readonly SqliteConnection _connection;

    public SettingsService(SqliteConnection settingsConnection)
    {
        _connection = settingsConnection;
    }

    public AppSettings Load()
    {
        var values = _connection.Query<(string Key, string? Value)>("SELECT key, value FROM app_settings")
            .ToDictionary(r => r.Key, r => r.Value);
        var settings = new AppSettings();
        string? Text(string key) => values.TryGetValue(key, out var v) ? v : null;
        int? Number(string key) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        bool? Flag(string key) => Text(key) switch { "1" => true, "0" => false, _ => null };

        settings.DeviceId = Text("device_id") ?? settings.DeviceId;
        settings.Language = Text("language") ?? settings.Language;
        settings.Theme = Text("theme") ?? settings.Theme;
        settings.FileIcons = Text("file_icons") ?? settings.FileIcons;
        settings.SpellCheckLang = Text("spell_check_lang") ?? settings.SpellCheckLang;
        settings.WindowWidth = Number("window_width") ?? settings.WindowWidth;
        settings.WindowHeight = Number("window_height") ?? settings.WindowHeight;
        settings.LastProjectId = Number("last_project_id") ?? settings.LastProjectId;
        settings.LastTaskId = Number("last_task_id");
        settings.LastTab = Text("last_tab");
        settings.NoteHistoryEnabled = Flag("note_history_enabled") ?? settings.NoteHistoryEnabled;
        settings.RetentionHotHours = Number("retention_hot_hours") ?? settings.RetentionHotHours;
        settings.RetentionRecentCount = Number("retention_recent_count") ?? settings.RetentionRecentCount;
        settings.RetentionManualForever = Flag("retention_manual_forever") ?? settings.RetentionManualForever;
        settings.RetentionDailyDays = Number("retention_daily_days") ?? settings.RetentionDailyDays;
        settings.RetentionWeeklyDays = Number("retention_weekly_days") ?? settings.RetentionWeeklyDays;
        return settings;
    }

    /// <summary>Writes every setting in one transaction; a null value is stored as NULL.</summary>
    public void Save(AppSettings settings)
    {
        static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
        static string Flag(bool value) => value ? "1" : "0";
        var rows = new Dictionary<string, string?>
        {
            ["device_id"] = settings.DeviceId,
            ["language"] = settings.Language,
            ["theme"] = settings.Theme,
            ["file_icons"] = settings.FileIcons,
            ["spell_check_lang"] = settings.SpellCheckLang,
            ["window_width"] = Number(settings.WindowWidth),
            ["window_height"] = Number(settings.WindowHeight),
            ["last_project_id"] = Number(settings.LastProjectId),
            ["last_task_id"] = settings.LastTaskId is { } taskId ? Number(taskId) : null,
            ["last_tab"] = settings.LastTab,
            ["note_history_enabled"] = Flag(settings.NoteHistoryEnabled),
            ["retention_hot_hours"] = Number(settings.RetentionHotHours),
            ["retention_recent_count"] = Number(settings.RetentionRecentCount),
            ["retention_manual_forever"] = Flag(settings.RetentionManualForever),
            ["retention_daily_days"] = Number(settings.RetentionDailyDays),
            ["retention_weekly_days"] = Number(settings.RetentionWeeklyDays),
        };
        using var tx = _connection.BeginTransaction();
        foreach (var (key, value) in rows)
            _connection.Execute(
                @"INSERT INTO app_settings (key, value, last_modified) VALUES (@key, @value, @now)
                  ON CONFLICT(key) DO UPDATE SET value = excluded.value, last_modified = excluded.last_modified",
                new { key, value, now = DbDate.UtcNowText() }, tx);
        tx.Commit();
    }
}
