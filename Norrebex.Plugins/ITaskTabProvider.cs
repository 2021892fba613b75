/*
 * Names a task tab by id and label and gets task-change calls.
 */
namespace Norrebex.Plugins;

public interface ITaskTabProvider
{
    string TabId { get; }
    string TabLabel { get; }
    void OnTaskChanged(int taskId);
}
