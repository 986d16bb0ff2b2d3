/*
 * Holds the PowerShell run order per script event; a null value means loading never set it.
 */
namespace MsGpo.Reporting.Extensions.Scripts;

public class ScriptsConfig
{
    public PSRunOrder? StartupPSRunOrder { get; set; }
    public PSRunOrder? ShutdownPSRunOrder { get; set; }
    public PSRunOrder? LogonPSRunOrder { get; set; }
    public PSRunOrder? LogoffPSRunOrder { get; set; }
}
