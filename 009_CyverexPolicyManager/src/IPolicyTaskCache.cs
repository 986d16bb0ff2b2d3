namespace Cyverex.PolicyManager
{
    /// <summary>The store of queued and running policy tasks (PolicyPlanner).</summary>
    public interface IPolicyTaskCache
    {
    }
}
