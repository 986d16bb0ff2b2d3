namespace Cyverex.PolicyManager
{
    /// <summary>
    /// What the service notes about a domain controller found unavailable: the values of the "ListOfBrokenDCs"
    /// global parameter, keyed by the controller's name (CPSHost.RemoveFixedADDomainControllersGlobalParameter drops
    /// the ones that are fixed). Nothing in the service reads a member of it.
    /// </summary>
    public class DcUnavailableData
    {
    }
}
