/*
 * Reads typed column values from a Dapper dynamic row viewed as a column-name dictionary. Required
 * readers index the row directly and cast or convert, so a missing column throws. Optional readers
 * go through OptionalValue, which turns an absent column or DBNull into null.
 */
using System.Globalization;

namespace Norrebex.Core.Services;

public static class DapperRow
{
    public static IDictionary<string, object?> Row(dynamic row)
        => (IDictionary<string, object?>)row;

    /// <summary>
    /// A missing column and a DBNull value both give null, so callers cannot tell them apart.
    /// </summary>
    public static object? OptionalValue(IDictionary<string, object?> row, string name)
        => row.TryGetValue(name, out var value) && value is not DBNull ? value : null;

    public static string RequiredString(IDictionary<string, object?> row, string name)
        => (string)row[name]!;

    public static string? OptionalString(IDictionary<string, object?> row, string name)
        => OptionalValue(row, name) as string;

    public static byte[] RequiredBytes(IDictionary<string, object?> row, string name)
        => (byte[])row[name]!;

    /// <summary>
    /// Convert.ToInt32 takes any IConvertible, so a column stored as a 64-bit integer still
    /// converts as long as it fits in int; a larger value throws OverflowException.
    /// </summary>
    public static int RequiredInt(IDictionary<string, object?> row, string name)
        => Convert.ToInt32(row[name], CultureInfo.InvariantCulture);

    public static long RequiredLong(IDictionary<string, object?> row, string name)
        => Convert.ToInt64(row[name], CultureInfo.InvariantCulture);

    public static int? OptionalInt(IDictionary<string, object?> row, string name)
        => OptionalValue(row, name) is { } value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : null;

    public static long? OptionalLong(IDictionary<string, object?> row, string name)
        => OptionalValue(row, name) is { } value ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// True only for a value equal to 1; null, a missing column, 0 and 2 all give false.
    /// </summary>
    public static bool IsOne(IDictionary<string, object?> row, string name)
        => OptionalValue(row, name) is { } value && Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1;
}
