/*
 * Declares teamsStatus as undefined (0), connected or notConnected.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Teams
{
    /// <ignore/>
    public enum teamsStatus
    {
        undefined = 0,
        connected = 1,
        notConnected = 2
    }
}
