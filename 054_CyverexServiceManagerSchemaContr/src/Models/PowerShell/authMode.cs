/*
 * Declares remoting authentication modes; values skip 3 to 5, so Kerberos is 6.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell
{
    public enum authMode
    {
        Default = 0,
        Basic = 1,
        Negotiate = 2,
        Kerberos = 6
    }
}
