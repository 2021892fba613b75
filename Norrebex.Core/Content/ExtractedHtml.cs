namespace Norrebex.Core.Content;

/// <summary>The rewritten HTML and the distinct images taken out of it, in first-occurrence order.</summary>
public sealed record ExtractedHtml(string Html, IReadOnlyList<BlobImage> Images);
