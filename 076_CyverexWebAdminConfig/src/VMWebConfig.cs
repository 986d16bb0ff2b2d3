using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Cyverex.WebAdminConfig
{
    /// <summary>
    /// The window's view model: when the window loads, installs the IIS parts the portal needs where they are missing
    /// and then lets the window check the installation.
    /// </summary>
    public class VMWebConfig
    {
        /// <summary>The Windows features (DISM names) of the web server, ASP.NET 4.x and Windows authentication.</summary>
        private static readonly string[] IisFeatures =
        {
            "IIS-WebServerRole", "IIS-WebServer", "IIS-ISAPIExtensions", "IIS-ISAPIFilter", "IIS-NetFxExtensibility45",
            "IIS-ASPNET45", "IIS-WindowsAuthentication", "IIS-RequestFiltering", "IIS-ManagementConsole"
        };

        public void InstallIIS()
        {
            var window = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (window != null)
                window.busyIndicator.IsBusy = true;
            Task.Run(() =>
            {
                if (!MainWindow.IisInstalled() || !MainWindow.IsAspNetRegistered())
                    EnableFeatures();
            }).ContinueWith(t =>
            {
                if (window == null)
                    return;
                window.busyIndicator.IsBusy = false;
                window.PreCheck();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static void EnableFeatures()
        {
            Registrator.GetLog().Trace("InstallIIS>>");
            try
            {
                var args = "/Online /Enable-Feature " + string.Join(" ", IisFeatures.Select(f => "/FeatureName:" + f)) + " /All /NoRestart /Quiet";
                var info = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\dism.exe"), args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(info))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Registrator.GetLog().Trace("InstallIIS<< exit code {0}: {1}", process.ExitCode, output);
                }
            }
            catch (Exception ex)
            {
                Registrator.GetLog().Error(ex, "InstallIIS");
            }
        }
    }
}
