/*
 * Carries a settable IServiceProvider and no other state.
 */
namespace Cyverex.ServiceManager.PowerShell;

public class HostPrivateData
{
    public IServiceProvider ServiceProvider { get; set; }
}
