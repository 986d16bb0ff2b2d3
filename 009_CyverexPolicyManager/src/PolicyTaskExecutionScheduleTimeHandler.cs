namespace Cyverex.PolicyManager
{
    /// <summary>Handles a policy task whose scheduled time has come (PolicyPlanner.ExecutionScheduleEvent).</summary>
    public delegate void PolicyTaskExecutionScheduleTimeHandler(PolicyTask task);
}
