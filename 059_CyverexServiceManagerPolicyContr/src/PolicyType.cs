namespace Cyverex.ServiceManager.Policy.Contracts
{
    /// <summary>
    /// Policy category passed to the Policy constructor.
    /// </summary>
    public enum PolicyType
    {
        General,
        System,
        Critical
    }
}
