/*
 * Lets a plugin write its data into a project export and read it back. Task ids map to strings on
 * export, and strings map back to ids on import.
 */
using System.Collections.Generic;
using System.Threading;
using Norrebex.Core.Export;

namespace Norrebex.Plugins;

public interface IProjectDataPorter
{
    int FormatVersion { get; }

    int Export(
        IReadOnlyDictionary<int, string> tasks,
        IExtensionWriter writer,
        CancellationToken cancel);

    void Import(
        IExtensionReader reader,
        IReadOnlyDictionary<string, int> tasks,
        ImportMode mode,
        int formatVersion,
        CancellationToken cancel);
}
