/*
 * Declares starting an action and returning the Task that runs it.
 */
namespace ThreeDML;

public interface ITaskFactory
{
    Task StartNew(Action action);
}
