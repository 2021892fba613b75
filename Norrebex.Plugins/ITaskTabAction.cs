/*
 * Button on a task tab; the click handler gets an anchor object.
 */
namespace Norrebex.Plugins;

public interface ITaskTabAction
{
    string ActionLabel { get; }
    string? ActionTooltip { get; }
    string? ActionIconPath { get; }
    void OnActionClicked(object anchor);
}
