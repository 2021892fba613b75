namespace Norrebex.Core.Models;

/// <summary>
/// How a snapshot's HTML is laid out.
/// <list type="bullet">
/// <item><c>InlineImages</c> (0) — every image is a <c>data:image/...;base64</c> URI.</item>
/// <item><c>ImageReferences</c> (1) — images live in the shared blob store and the HTML
/// carries <c>data:image/...;sha256,&lt;hash&gt;</c> references.</item>
/// </list>
/// </summary>
public enum SnapshotFormat
{
    /// <summary>
    /// The number is stored with each snapshot and decides whether its HTML is read for BlobRef
    /// hashes.
    /// </summary>
    InlineImages = 0,
    ImageReferences = 1,
}
