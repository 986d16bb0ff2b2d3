/*
 * Install state of a Windows feature numbered 0 to 6, with Available as the zero default.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum WindowsFeatureInstallState
    {
        Available = 0,
        Installed = 1,
        UninstallPending = 2,
        InstallPending = 3,
        NotPresent = 4,
        Removed = 5,
        Unknown = 6
    }
}
