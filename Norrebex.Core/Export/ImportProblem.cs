namespace Norrebex.Core.Export;

/// <summary>
/// Why an extension's contribution to an import could not be used.
/// </summary>
public enum ExtensionProblem { Missing, Outdated, Failed }

/// <summary>
/// Why a package could not be imported.
/// </summary>
public enum PackageProblem
{
    /// <summary>
    /// Values are explicit, so reordering members does not change their numbers.
    /// </summary>
    NotAPackage = 0,
    Damaged = 1,
    TooLarge = 2,
    NewerVersion = 3,
}
