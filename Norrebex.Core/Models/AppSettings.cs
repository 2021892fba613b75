/*
 * Plain mutable settings object that SettingsService builds and saves property by property; a
 * property added here is never read or stored unless that service's key table also gets an entry
 * for it.
 */
namespace Norrebex.Core.Models;

/// <summary>
/// The user's settings; every value has a default, used when its key is not stored.
/// </summary>
public sealed class AppSettings
{
    public string DeviceId { get; set; } = "";
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "dark";
    public string FileIcons { get; set; } = "system";
    public string SpellCheckLang { get; set; } = "off";
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 800;
    /// <summary>
    /// Stays 0 when nothing readable is stored, while LastTaskId, read without a fallback, becomes
    /// null in that case.
    /// </summary>
    public int LastProjectId { get; set; }
    public int? LastTaskId { get; set; }
    public string? LastTab { get; set; }
    public bool NoteHistoryEnabled { get; set; } = true;
    public int RetentionHotHours { get; set; } = 24;
    public int RetentionRecentCount { get; set; } = 20;
    public bool RetentionManualForever { get; set; } = true;
    public int RetentionDailyDays { get; set; } = 30;
    public int RetentionWeeklyDays { get; set; } = 180;
}
