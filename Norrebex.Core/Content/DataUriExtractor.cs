using System.Buffers;
using System.Text;

namespace Norrebex.Core.Content;

/// <summary>
/// Turns embedded <c>data:…;base64,</c> images into content-addressed references.
///
/// <para>Every recognised payload is decoded, checked to be canonical base64 and hashed with
/// SHA-256; the blobs are returned in first-occurrence order with each hash at most once.</para>
///
/// <para>Recognised payloads are remembered in a bounded map (<paramref name="maxRememberedChars"/>,
/// default <see cref="DefaultMaxRememberedChars"/>), so a payload seen again is not decoded again.
/// The oldest entries are evicted first once the budget is exceeded.</para>
/// </summary>
public sealed class DataUriExtractor
{
    /// <summary>Default budget, in characters, for remembered payloads.</summary>
    public const long DefaultMaxRememberedChars = 64L * 1024 * 1024;

    private const string Base64Marker = ";base64,";

    private readonly long _maxRememberedChars;
    private readonly Dictionary<string, BlobImage> _known = new(StringComparer.Ordinal);
    private readonly Queue<string> _knownOrder = new();
    private long _knownChars;

    public DataUriExtractor(long maxRememberedChars = DefaultMaxRememberedChars)
    {
        _maxRememberedChars = maxRememberedChars;
    }

    /// <summary>
    /// Extracts every recognisable image. Returns <c>null</c> when <paramref name="html"/> already
    /// carries a blob reference.
    /// </summary>
    public ExtractedHtml? Extract(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        // Text that already holds references is treated as extracted and is returned as null
        // rather than being scanned again.
        if (BlobRef.FindAll(html).Count > 0)
            return null;

        var images = new List<BlobImage>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        StringBuilder? rewritten = null;
        int copied = 0;
        int scan = 0;

        while (DataUriScanner.Next(html, scan, Base64Marker) is { } match)
        {
            // The scan advances past the marker even when the run is rejected, so the loop always
            // makes progress.
            scan = match.PayloadStart;

            int length = Base64RunLength(html.AsSpan(match.PayloadStart));
            // A marker with no base64 characters after it is left unchanged in the output.
            if (length == 0)
                continue;

            var payload = html.AsSpan(match.PayloadStart, length);
            scan = match.PayloadStart + length;

            var blob = Recognise(payload, match.MimeType);
            if (blob is null)
                continue;

            // The builder is created only at the first match, so text with no images returns the
            // original string without copying it.
            rewritten ??= new StringBuilder(html.Length);
            // Only the marker and payload are replaced and the mime prefix before the marker is
            // copied, so the result reads "data:image/png;sha256,<hash>".
            rewritten
                .Append(html, copied, match.MarkerStart - copied)
                .Append(";sha256,")
                .Append(blob.Hash);
            copied = match.PayloadStart + length;

            // A repeated image is rewritten at every occurrence but listed only once, at its first
            // position.
            if (seen.Add(blob.Hash))
                images.Add(blob);
        }

        if (rewritten is null)
            return new ExtractedHtml(html, Array.Empty<BlobImage>());

        rewritten.Append(html, copied, html.Length - copied);
        return new ExtractedHtml(rewritten.ToString(), images);
    }

    /// <summary>
    /// The reverse direction: every reference is replaced by its inline <c>data:</c> URI via
    /// <paramref name="resolveBase64"/>. References it cannot resolve are left intact.
    /// </summary>
    public static string Inline(string html, Func<string, string?> resolveBase64)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(resolveBase64);

        StringBuilder? rewritten = null;
        int copied = 0;

        foreach (var reference in BlobRef.Scan(html))
        {
            // A reference the callback cannot resolve is skipped and stays in the output as it
            // was.
            var base64 = resolveBase64(reference.Hash);
            if (base64 is null)
                continue;

            rewritten ??= new StringBuilder(html.Length);
            rewritten
                .Append(html, copied, reference.MarkerStart - copied)
                .Append(Base64Marker)
                .Append(base64);
            copied = reference.End;
        }

        if (rewritten is null)
            return html;

        rewritten.Append(html, copied, html.Length - copied);
        return rewritten.ToString();
    }

    private BlobImage? Recognise(ReadOnlySpan<char> payload, string mimeType)
    {
        // The alternate lookup searches by span, so a payload seen before is found without
        // allocating a string.
        if (_known.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(payload, out var known))
            return known.MimeType == mimeType ? known : new BlobImage(known.Hash, mimeType, known.Base64);

        var hash = HashIfCanonical(payload);
        if (hash is null)
            return null;

        var image = new BlobImage(hash, mimeType, payload.ToString());
        Remember(image);
        return image;
    }

    // ----- Bounded: insertion-ordered eviction. -----
    private void Remember(BlobImage image)
    {
        if (image.Base64.Length > _maxRememberedChars)
            return; // One image bigger than the whole budget is never remembered.

        // Unlike the cache, eviction here follows insertion order only, and a repeat hit does not
        // refresh an entry.
        while (_knownChars + image.Base64.Length > _maxRememberedChars)
        {
            var oldest = _knownOrder.Dequeue();
            _known.Remove(oldest);
            _knownChars -= oldest.Length;
        }

        _known[image.Base64] = image;
        _knownOrder.Enqueue(image.Base64);
        _knownChars += image.Base64.Length;
    }

    private static readonly SearchValues<char> Base64Chars =
        SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

    private static int Base64RunLength(ReadOnlySpan<char> text)
    {
        int length = text.IndexOfAnyExcept(Base64Chars);
        if (length < 0)
            return text.Length;

        // Up to two '=' padding characters belong to the run; anything else ends it.
        for (int padding = 0; padding < 2 && length < text.Length && text[length] == '='; length++, padding++)
        {
        }

        return length;
    }

    private static string? HashIfCanonical(ReadOnlySpan<char> payload)
    {
        // Every canonical payload is padded to a multiple of four characters; an input of 6
        // characters is rejected before anything is decoded.
        if (payload.Length % 4 != 0)
            return null;

        // For 8 characters this gives 6 bytes, which is the upper bound that padding can only
        // reduce.
        int decodedLength = payload.Length / 4 * 3;
        // Rented arrays may be longer than requested, so only the first written bytes and the
        // re-encoded characters are read.
        var decoded = ArrayPool<byte>.Shared.Rent(decodedLength);
        var checks = ArrayPool<char>.Shared.Rent(payload.Length);
        try
        {
            Convert.TryFromBase64Chars(payload, decoded, out int written);
            var bytes = decoded.AsSpan(0, written);

            Convert.TryToBase64Chars(bytes, checks, out int reencodedLength);

            // Only a payload that re-encodes to exactly itself is canonical.
            return checks.AsSpan(0, reencodedLength).SequenceEqual(payload)
                ? BlobImage.HashOf(bytes)
                : null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(decoded);
            ArrayPool<char>.Shared.Return(checks);
        }
    }
}
