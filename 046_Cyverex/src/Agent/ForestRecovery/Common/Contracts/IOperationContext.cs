namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Id identifies this context; Report carries individual messages, while ReportProgress is meant
/// only for key status changes.
/// </summary>
public interface IOperationContext
{
    /// <summary>
    /// Gets the context instance identifier.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Reports an execution status message.
    /// </summary>
    /// <param name="message">
    /// The message to report.
    /// </param>
    /// <param name="severity">
    /// The message type.
    /// </param>
    void Report(string message, Severity severity = Severity.Informational);

    /// <summary>
    /// Reports an execution progress information.
    /// Only update when a message is a key or status change,
    /// instead of continuous stream of messages.
    /// </summary>
    /// <param name="activity">
    /// Brief string describing the activity (100 chars max).
    /// </param>
    /// <param name="status">
    /// Current status text.
    /// </param>
    /// <param name="percentComplete">
    /// The percent complete for the activity.
    /// </param>
    /// <param name="currentOperation">
    /// The operation currently being performed.
    /// </param>
    void ReportProgress(string activity, string status, int percentComplete, string currentOperation);

    /// <summary>
    /// Returns whether cancellation was requested and context
    /// is completing or cancelled.
    /// </summary>
    bool IsCancelled();

    /// <summary>
    /// Throws if the context was cancel requested.
    /// </summary>
    void ThrowIfCancelled();
}
