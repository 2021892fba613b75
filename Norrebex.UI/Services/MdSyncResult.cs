namespace Norrebex.UI.Services;

/// <summary>
/// What one .md sync did: tasks created for new files, tasks whose note was replaced, files
/// whose tasks already matched, and the ids of every task whose note the sync wrote.
/// </summary>
internal sealed record MdSyncResult(int Created, int Updated, int Unchanged, IReadOnlyList<int> ChangedTaskIds)
{
    /// <summary>The line the sync popup shows.</summary>
    internal string Summary()
    {
        if (Created == 0 && Updated == 0)
        {
            // Nothing written: either there was nothing to read or every file matched its task.
            return Unchanged == 0 ? Language.MdSyncNoFiles : Language.MdSyncUpToDate(Unchanged);
        }

        var parts = new List<string>();
        if (Created > 0)
            parts.Add(Language.MdSyncCreated(Created));
        if (Updated > 0)
            parts.Add(Language.MdSyncUpdated(Updated));
        if (Unchanged > 0)
            parts.Add(Language.MdSyncUnchanged(Unchanged));
        return string.Join(", ", parts);
    }
}
