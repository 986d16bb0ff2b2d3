namespace Cyverex.ServiceManager.Jobs;

/// <summary>
/// Привязка очередей
/// </summary>
static class Queues
{
    /// <summary>
    /// Очередь для критических задач.
    /// </summary>
    internal const string Critical = "queue1";

    /// <summary>
    /// Очередь обычных задач.
    /// </summary>
    internal const string Default = "queue2";

    /// <summary>
    /// Очередь низкоприоритетных задач.
    /// </summary>
    internal const string LowPriority = "queue3";

    /// <summary>
    /// Очередь непрерывного выполнения. 
    /// </summary>
    internal const string Continuous = "queue4";
}
