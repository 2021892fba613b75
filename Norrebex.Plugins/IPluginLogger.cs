/*
 * Three-level log sink for plugins; only errors take an exception.
 */
using System;

namespace Norrebex.Plugins;

public interface IPluginLogger
{
    void Info(string message);
    void Warning(string message);
    void Error(string message, Exception? ex = null);
}
