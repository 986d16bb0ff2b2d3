/*
 * Task category codes as numbers, each matching the %%-prefixed reference noted above it.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public enum EventTaskCategory : long
    {
        //%%14080
        // https://docs.microsoft.com/en-us/windows/security/threat-protection/auditing/event-5136
        DirectoryServiceAccess = 14080,

        //%%12804
        OtherObjectAccess = 12804
    }
}
