namespace Cyverex.PolicyManager
{
  using System;
  /// <summary>
  /// Used to pass context and service settings to assemblies executing policy tasks
  /// </summary>
  internal class PolicyRunContext
  {
    /// <summary>
    /// Current execution Id
    /// </summary>
    public Guid ExecutionRunId { get; set; }

    /// <summary>
    /// RuleManager for running rules in a task
    /// </summary>
    public RuleManager RuleManager { get; set; }
    /// <summary>
    /// The policy task being executed in this run.
    /// </summary>
    public PolicyTask Task { get; set; }

    /// <summary>
    /// Service settings handed through to the task assembly.
    /// </summary>
    public Common.PolicyManagerSettings Settings { get; set; }

    public DbManager DbStorage { get; set; }

    /// <summary>
    /// Time this context was built.
    /// </summary>
    public DateTime CreatedTime { get; set; }
  }

}
