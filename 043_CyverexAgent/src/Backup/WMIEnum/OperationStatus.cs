/*
 * Operational status codes; no member is defined for value 2.
 */
namespace Cyverex.Agent.Backup.WMIEnum;

public enum OperationStatus: ushort
{
    Unknown = 0,
    Online = 1,
    NoMedia = 3,
    Offline = 4,
    Failed = 5
}
