/*
 * Host services a plugin receives: project, search, events, logging, data folder, language, and
 * tab and porter registration.
 */
using System;
using Norrebex.Core.Export;

namespace Norrebex.Plugins;

public interface INorrebexContext
{
    IProjectOperations Projects { get; }
    ISearchOperations Search { get; }
    INorrebexEvents Events { get; }
    string DataDirectory { get; }
    string Language { get; }
    IPluginLogger Logger { get; }
    void AppendToNotes(int taskId, string text);
    void RegisterTabProvider(ITaskTabProvider provider, Func<object> panelFactory);
    /// <summary>
    /// Default body does nothing, so a context that doesn't override it drops the porter.
    /// </summary>
    void RegisterProjectPorter(IProjectDataPorter porter) { }
}
