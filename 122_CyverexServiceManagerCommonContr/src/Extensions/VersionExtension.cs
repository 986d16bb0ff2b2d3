namespace Cyverex.ServiceManager.Common.Contracts.Extensions;


public static class VersionExtension
{
    /// <summary>
    /// Windows 11 still reports major version 10; it is told apart by its build number, 22000 and up.
    /// </summary>
    /// <param name="osVersion">An operating system version, e.g. Environment.OSVersion.Version</param>
    public static bool IsWindows11OrLater(this Version osVersion)
    {
        return osVersion != null && (osVersion.Major > 10 || (osVersion.Major == 10 && osVersion.Build >= 22000));
    }
}
