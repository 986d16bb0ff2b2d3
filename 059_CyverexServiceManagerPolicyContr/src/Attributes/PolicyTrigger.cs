namespace Cyverex.ServiceManager.Policy.Contracts.Attributes
{
    /// <summary>
    /// The Policy hooks a policy implementation declares it runs on.
    /// </summary>
    public enum PolicyTrigger
    {
        PreCreate,
        PreModify,
        PreDelete,
        PreExecute
    }
}
