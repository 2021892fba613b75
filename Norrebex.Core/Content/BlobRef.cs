namespace Norrebex.Core.Content;

/// <summary>
/// Content-addressed image references inside snapshot HTML: data URIs of the form
/// <c>data:image/&lt;subtype&gt;;sha256,&lt;hash&gt;</c>, where the hash is 64 lowercase
/// hexadecimal characters.
/// </summary>
public static class BlobRef
{
    /// <summary>
    /// The semicolon and comma are part of the marker, so a ";base64," payload never matches and
    /// inline images are left alone.
    /// </summary>
    public const string Marker = ";sha256,";
    public const int HashLength = 64;

    /// <summary>
    /// Lowercase only; IsHash and the trailing-digit check in Scan both rely on this set.
    /// </summary>
    private static readonly System.Buffers.SearchValues<char> HexDigits =
        System.Buffers.SearchValues.Create("0123456789abcdef");

    /// <summary>Distinct hashes referenced by marked data URIs, in order of first appearance.</summary>
    public static IReadOnlyList<string> FindAll(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        // The list keeps first-appearance order and the ordinal set drops repeats; an empty or
        // reference-free string gives an empty list.
        var hashes = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var match in Scan(html))
            if (seen.Add(match.Hash)) hashes.Add(match.Hash);
        return hashes;
    }

    /// <summary>
    /// Whether <paramref name="text"/> is exactly a blob hash: 64 lowercase hexadecimal
    /// characters. Uppercase is rejected.
    /// </summary>
    public static bool IsHash(ReadOnlySpan<char> text) =>
        text.Length == HashLength && !text.ContainsAnyExcept(HexDigits);

    /// <summary>Every reference an image data URI carries, in order of appearance.</summary>
    internal static IEnumerable<Reference> Scan(string html)
    {
        var searchFrom = 0;
        while (DataUriScanner.Next(html, searchFrom, Marker) is { } data)
        {
            // Resume just past the marker when this candidate is rejected, so a rejected payload
            // is still searched for later URIs.
            searchFrom = data.PayloadStart;

            var payload = html.AsSpan(data.PayloadStart);
            if (payload.Length < HashLength) continue;
            // The hash sits at the payload's front; a hex digit right after it means the
            // payload is longer than a hash and is not a reference.
            if (!IsHash(payload[..HashLength])) continue;
            // A 65th hex digit means a longer payload, so a 64-digit prefix of a longer hex string
            // is not taken as a hash.
            if (payload.Length > HashLength && HexDigits.Contains(payload[HashLength])) continue;

            var end = data.PayloadStart + HashLength;
            // Resume after the hash so the next search cannot land inside this reference.
            searchFrom = end;
            // MarkerStart and End cover the span from ";sha256," through the last hash character,
            // for example 70 and 142 when the marker starts at 70.
            yield return new Reference(data.MarkerStart, payload[..HashLength].ToString(), end);
        }
    }

    internal readonly record struct Reference(int MarkerStart, string Hash, int End);
}

/// <summary>
/// Scanner for <c>data:image/</c> URIs that reports positions in the HTML instead of
/// copying it.
/// </summary>
internal static class DataUriScanner
{
    private const string Prefix = "data:image/";
    private const int MaxSubtypeLength = 64;

    private static readonly System.Buffers.SearchValues<char> SubtypeChars =
        System.Buffers.SearchValues.Create(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.+-_");

    /// <summary>
    /// Next image data URI at or after <paramref name="from"/>, or <c>null</c> once
    /// there is none. The subtype is made of letters, digits and <c>.+-_</c>, is at most
    /// 64 characters long, and is directly followed by <paramref name="marker"/>.
    /// </summary>
    internal static Match? Next(string html, int from, string marker)
    {
        while (from < html.Length)
        {
            var found = html.AsSpan(from).IndexOf(Prefix, StringComparison.Ordinal);
            if (found < 0) return null;

            var subtypeStart = from + found + Prefix.Length;
            // Move past this prefix before any continue, so a rejected candidate cannot be found
            // again and the loop always advances.
            from = subtypeStart;

            var rest = html.AsSpan(subtypeStart);
            var subtypeEnd = rest.IndexOfAnyExcept(SubtypeChars);
            // Zero means an empty subtype; -1 means the subtype runs to the end of the text with
            // no marker after it; both are rejected along with subtypes over 64 characters.
            if (subtypeEnd <= 0 || subtypeEnd > MaxSubtypeLength)
                continue;
            if (!rest[subtypeEnd..].StartsWith(marker, StringComparison.Ordinal))
                continue;

            var markerStart = subtypeStart + subtypeEnd;
            // MimeType is "image/" plus the subtype, for example "image/png", sliced from the HTML
            // at the found position.
            return new Match(
                html.Substring(subtypeStart - "image/".Length, "image/".Length + subtypeEnd),
                markerStart,
                markerStart + marker.Length);
        }
        return null;
    }

    internal readonly record struct Match(string MimeType, int MarkerStart, int PayloadStart);
}
