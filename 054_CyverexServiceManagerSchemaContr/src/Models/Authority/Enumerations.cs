/*
 * Declares principal, source-authority and role enums, each backed by long rather than int.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Authority
{
    public enum principalType : long
    {
        user = 0,
        group = 1
    }

    public enum sourceAuthority : long
    {
        /// <summary>
        /// Starts at 2, so the default value 0 has no name.
        /// </summary>
        windowsOrActiveDirectory = 2,
        azureAD = 3,
        agent = 4
    }

    /// <ignore/>
    public enum principalRole : long
    {
        GlobalAdmin = 1,
        GlobalReader = 2
    }
}
