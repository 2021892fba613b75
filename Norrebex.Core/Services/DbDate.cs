/*
 * Writes and reads database date text in one fixed invariant-culture pattern; UtcNowText stamps
 * the current UTC time.
 */
using System.Globalization;

namespace Norrebex.Core.Services;

public static class DbDate
{
    public const string Format = "yyyy-MM-dd HH:mm:ss";

    public static string Text(DateTime date) => date.ToString(Format, CultureInfo.InvariantCulture);
    public static string UtcNowText() => Text(DateTime.UtcNow);
    public static DateTime Parse(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);
}
