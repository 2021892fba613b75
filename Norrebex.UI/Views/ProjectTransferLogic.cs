using System.Globalization;
using System.IO;
using Norrebex.Core.Export;
using Norrebex.UI.Services;
using static Norrebex.UI.Views.TaskDetailAttachmentLogic;

namespace Norrebex.UI.Views;

/// <summary>
/// Match is null when the package targets no existing project. Plugins holds one readable line per
/// unavailable extension.
/// </summary>
internal sealed record PreviewText(
    string Title,
    string Summary,
    string ExportedBy,
    string? Match,
    IReadOnlyList<string> Plugins);

/// <summary>
/// The testable part of package transfer: what a .and file is called and found as -- including
/// via "open with" -- which phase of a long operation the panel shows, how an outcome is
/// summarized and how a failure reads.
/// </summary>
internal static class ProjectTransferLogic
{
    /// <summary>A suggested file name, kept to characters every host's file picker accepts.</summary>
    internal static string SuggestedFileName(string projectName)
    {
        // This is the platform's invalid set plus the Windows reserved characters, so a name made
        // on any host also works elsewhere. For example, "Q3: Plan / v2." becomes "Q3 Plan
        // v2.and".
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var safe = new string(projectName.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray())
            .Trim().TrimEnd('.');
        // A name with nothing usable left, such as "???" or "...", falls back to "project.and".
        return (safe.Length == 0 ? "project" : safe) + ".and";
    }

    /// <summary>
    /// The .and file the program was launched with ("open with"), or null. argv[0] is the
    /// executable itself, so only real paths naming an existing file count.
    /// </summary>
    internal static string? PackageArgument(IEnumerable<string> args) => args
        .Where(a => a.EndsWith(".and", StringComparison.OrdinalIgnoreCase) && File.Exists(a))
        .Select(Path.GetFullPath)
        .FirstOrDefault();

    /// <summary>
    /// Export and import progress share one wording.
    /// </summary>
    internal static string ProgressCaption(ExportProgress progress)
        => Caption(progress.Phase, progress.Done, progress.Total);

    internal static string ProgressCaption(ImportProgress progress)
        => Caption(progress.Phase, progress.Done, progress.Total);

    /// <summary>
    /// "history" is shown without counts. Any phase not listed here, including an empty one, reads
    /// as preparing.
    /// </summary>
    private static string Caption(string phase, int done, int total) => phase switch
    {
        "tasks" => Language.TransferTasks(done, total),
        "history" => Language.TransferHistory,
        "extensions" => Language.TransferExtensions(done, total),
        _ => Language.TransferPreparing
    };

    /// <summary>The bar's value: empty while there is nothing to count.</summary>
    internal static double Fraction(int done, int total)
        => total <= 0 ? 0 : Math.Clamp(done / (double)total, 0, 1);

    /// <summary>
    /// Why importing failed, as the user should read it: the file type, the size limit and
    /// the schema jump get their own wording, anything else comes through unchanged.
    /// </summary>
    internal static string FailureMessage(Exception exception) => exception switch
    {
        PackageException { Problem: PackageProblem.NotAPackage } => Language.PackageNotNorrebex,
        PackageException { Problem: PackageProblem.TooLarge } => Language.PackageTooLarge,
        PackageException { Problem: PackageProblem.NewerVersion } => Language.PackageNewer,
        PackageException packageException => Language.PackageDamaged(packageException.Message),
        _ => Language.TransferError(exception.Message)
    };

    /// <summary>
    /// Any problem other than Missing or Outdated reads as a failure. A null Detail becomes an
    /// empty string.
    /// </summary>
    internal static string IssueLine(ExtensionIssue issue) => issue.Problem switch
    {
        ExtensionProblem.Missing => Language.ExtensionMissing(issue.Name),
        ExtensionProblem.Outdated => Language.ExtensionOutdated(issue.Name),
        _ => Language.ExtensionFailed(issue.Name, issue.Detail ?? "")
    };

    internal static string ExportSummary(string projectName, ExportResult result)
        => WithIssues(
            Language.ExportDone(projectName, result.Path, FormatSize(result.FileSize)),
            result.ExtensionIssues);

    internal static string ImportSummary(string projectName, ImportResult result)
        => WithIssues(
            Language.ImportDone(projectName, result.TaskIds.Count, result.Attachments, result.Snapshots),
            result.ExtensionIssues);

    internal static string MergeSummary(string projectName, MergeResult result)
    {
        var text = Language.MergeDone(projectName, result.Added, result.Updated, result.Kept);
        // A history failure is appended after the merge counts and does not replace them, so the
        // merge still reads as done.
        if (result.HistoryError is { } historyError)
            text += "\n\n" + Language.MergeHistoryFailed(historyError);
        return WithIssues(text, result.ExtensionIssues);
    }

    /// <summary>
    /// An empty list returns the text unchanged. Otherwise a blank line separates the issues, which
    /// follow one per line.
    /// </summary>
    private static string WithIssues(string text, IReadOnlyList<ExtensionIssue> issues)
        => issues.Count == 0
            ? text
            : text + "\n\n" + string.Join("\n", issues.Select(IssueLine));

    /// <summary>
    /// The package preview dialog, as text. A match is only named when one exists.
    /// </summary>
    internal static PreviewText Preview(PackagePreview preview)
    {
        var meta = preview.Meta;
        var target = preview.Target;
        // A Uid match and a name match get different wording. A null target gives no match line at
        // all.
        var match = target is null
            ? null
            : target.MatchedBy == TargetMatch.Uid
                ? Language.PreviewMatchUid(target.Name)
                : Language.PreviewMatchName(target.Name);
        return new PreviewText(
            $"{meta.Project.Emoji} {meta.Project.Name}",
            Language.PreviewSummary(meta.Counts.Tasks, meta.Counts.Attachments, meta.Counts.Snapshots,
                FormatSize(preview.FileSize)),
            Language.PreviewExportedBy(meta.Generator, LocalDate(meta.ExportedAt)),
            match,
            preview.UnavailableExtensions.Select(IssueLine).ToList());
    }

    /// <summary>The manifest writes UTC ("O"), the preview shows local time.</summary>
    internal static string LocalDate(string utcText) =>
        DateTime.TryParse(utcText, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var moment)
        ? moment.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : utcText;
}
