/*
 * Import options: the mode that extensions' Import receives, and matching by Uid or Name.
 */
namespace Norrebex.Core.Export;

public enum ImportMode
{
    New = 0,
    Merge = 1,
}

public enum TargetMatch
{
    Uid = 0,
    Name = 1,
}
