namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// None means the operation was never started, while Idle means it exists but is not running.
/// Cancelling is a transition that waits for the current step to finish before reaching Cancelled.
/// </summary>
public enum OperationState
{
    /// <summary>
    /// Operation was never started.
    /// </summary>
    None,

    /// <summary>
    /// Operation not started.
    /// </summary>
    Idle,

    /// <summary>
    /// Startup being performed, not running yet.
    /// </summary>
    Starting,

    /// <summary>
    /// Workflow started.
    /// </summary>
    Started,

    /// <summary>
    /// Cancel requested, waiting for step execution to complete.
    /// </summary>
    Cancelling,

    /// <summary>
    /// Workflow was cancelled by the host.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Operation has run to its end.
    /// </summary>
    Finished
}
