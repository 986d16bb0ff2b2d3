/*
 * Health state codes: 0 is healthy, and higher values are worse.
 */
namespace Cyverex.Agent.Backup.WMIEnum;

public enum HealthStatus: ushort
{
    Healthy =0,
    Warning=1,
    Unhealthy = 2
}
