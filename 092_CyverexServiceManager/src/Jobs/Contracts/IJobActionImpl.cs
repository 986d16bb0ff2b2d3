namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Marks a job action built on JobActionBase&lt;TConfig&gt;, whose config type names the action
/// when it is registered.
/// </summary>
public interface IJobActionImpl : IJobAction
{
}
