using System.Security.Cryptography;

namespace Norrebex.Core.Content;

/// <summary>One image's payload, exactly as it appeared inside the <c>data:</c> URI.</summary>
public sealed class BlobImage
{
    /// <summary>
    /// The caller must pass the hash of the decoded base64 bytes, because a reference made from it
    /// has to resolve back to the same image.
    /// </summary>
    internal BlobImage(string hash, string mimeType, string base64)
    {
        Hash = hash;
        MimeType = mimeType;
        Base64 = base64;
    }

    /// <summary>Lowercase hex SHA-256 of the decoded bytes.</summary>
    public string Hash { get; }
    public string MimeType { get; }
    public string Base64 { get; }

    /// <summary>
    /// This decodes again on every call, so callers that need the bytes more than once should keep
    /// the result.
    /// </summary>
    public byte[] GetBytes() => Convert.FromBase64String(Base64);

    /// <summary>Hashes <paramref name="bytes"/> and encodes them canonically.</summary>
    public static BlobImage FromBytes(string mimeType, byte[] bytes) =>
        new(HashOf(bytes), mimeType, Convert.ToBase64String(bytes));

    /// <summary>
    /// The lowercase hex output is always 64 characters and names the blob in rewritten references.
    /// </summary>
    internal static string HashOf(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));
}
