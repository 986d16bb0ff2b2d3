/*
 * Declares a queue of rule execution parameters, started with a per-item async callback and size,
 * dequeue-count and timeout limits.
 */
namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertingQueue
    {
        Task StartAsync(Func<RuleExecutionParams, Task> peekTask, int maxSize, int maxDequeueCount, TimeSpan timeout);

        Task StopAsync();

        Task QueueAsync(IEnumerable<RuleExecutionParams> rules);
    }
}
