namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a statistics counter
    /// </summary>
    public abstract class statisticsCounter : directoryObject
    {
    }
}
