/*
 * Declares a tri-state protocol setting with -1 as unspecified, and a two-value update switch.
 */
namespace Cyverex.Agent.ForestRecovery
{
    public enum protocolState
    {
        unspecified = -1,
        @default = 0,
        enable = 1,
        disable = 2
    }

    public enum windowsUpdateState
    {
        enable = 0,
        disable = 1
    }
}
