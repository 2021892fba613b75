namespace Norrebex.Core.Export;

// Size and sha256 per part.
public sealed record PackageManifest(IReadOnlyList<PackagePart> Parts);

/// <summary>
/// Sha256 is compared with a blob's file name, and Size with its attachment's size.
/// </summary>
public sealed record PackagePart(string Path, string MediaType, long Size, string Sha256, bool Required);
