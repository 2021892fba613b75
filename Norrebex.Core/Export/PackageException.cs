namespace Norrebex.Core.Export;

/// <summary>
/// A package that can't be used; <see cref="Problem"/> decides how the failure reads to the user.
/// </summary>
public sealed class PackageException : Exception
{
    public PackageException(PackageProblem problem, string message, Exception? inner = null)
        : base(message, inner)
    {
        Problem = problem;
    }

    public PackageProblem Problem { get; }
}
