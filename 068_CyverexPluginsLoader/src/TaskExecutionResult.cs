/*
 * Holds the state of a task run together with its last integer result. Both are set only by the
 * constructor.
 */
namespace Cyverex.Plugins.Loader
{
    public class TaskExecutionResult
    {
        public TaskExecutionResult(TaskExecutionState state, int result)
        {
            LastTaskResult = result;
            State = state;
        }

        public int LastTaskResult { get; private set; }

        public TaskExecutionState State { get; private set; }
    }
}
