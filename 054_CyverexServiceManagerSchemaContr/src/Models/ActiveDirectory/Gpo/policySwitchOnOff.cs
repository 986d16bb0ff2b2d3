/*
 * NotConfigured = -1, so the zero default is Off.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum policySwitchOnOff
{
    NotConfigured = -1,
    Off,
    On
}
