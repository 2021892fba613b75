/*
 * Per-task tab count, which may be null, with a change event.
 */
using System;

namespace Norrebex.Plugins;

public interface ITaskTabBadge
{
    int? GetBadgeCount(int taskId);
    event EventHandler? BadgeChanged;
}
