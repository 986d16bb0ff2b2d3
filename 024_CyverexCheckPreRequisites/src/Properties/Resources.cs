namespace Cyverex.CheckPreRequisites.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The texts of Resources.resx: the window title and the PowerShell the checker runs.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("Cyverex.CheckPreRequisites.Properties.Resources", typeof(Resources).Assembly);

        internal static string WindowTitle => ResourceManager.GetString("WindowTitle", CultureInfo.CurrentUICulture);

        internal static string PreInstallModule => ResourceManager.GetString("PreInstallModule", CultureInfo.CurrentUICulture);

        internal static string InstallModuleRaw => ResourceManager.GetString("InstallModuleRaw", CultureInfo.CurrentUICulture);

        internal static string UninstallModule => ResourceManager.GetString("UninstallModule", CultureInfo.CurrentUICulture);

        internal static string InstallPackageOnline => ResourceManager.GetString("InstallPackageOnline", CultureInfo.CurrentUICulture);

        internal static string UninstallPackage => ResourceManager.GetString("UninstallPackage", CultureInfo.CurrentUICulture);
    }
}
