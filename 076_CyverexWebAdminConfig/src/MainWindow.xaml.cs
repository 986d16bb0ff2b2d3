/*
 * Drives a WPF window that checks and applies an IIS setup for a web administration application
 * under the default site. PreCheck looks for IIS, an ASP.NET 4.0 pool and the site, then uses
 * IsUpdateRequired to pick a state. ChangeState stores that state in _actionState and redraws the
 * status text and the single button. Button_Click reads _actionState: in NotInstalled or
 * UpdateRequired it runs a series of configuration steps, each with its own ServerManager and
 * commit, and in any other state it closes the window. Each outcome is reported as a row through
 * AddMessage, and the Closing handler refuses to close while an upgrade is pending.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Application = Microsoft.Web.Administration.Application;
using ConfigurationSection = Microsoft.Web.Administration.ConfigurationSection;

namespace Cyverex.WebAdminConfig
{
    public partial class MainWindow
    {
        /// <summary>
        /// States that drive the status area and the button. Apart from its initializer,
        /// _actionState is only assigned inside ChangeState.
        /// </summary>
        private enum ActionState
        {
            /// <summary>
            /// Waiting state: the button reads Close but is disabled, so Button_Click cannot run.
            /// </summary>
            None,
            /// <summary>
            /// Entered when a check or step fails; the button then closes the window, and the
            /// configuration is dumped.
            /// </summary>
            FatalError,
            NotInstalled,
            UpdateRequired,
            UpToDate
        }

        /// <summary>
        /// Pool that Button_Click creates or adjusts and that IsUpdateRequired inspects.
        /// </summary>
        private const string PoolName = "DaltatorWebAdminPool";
        /// <summary>
        /// Matched case-insensitively against each application's path. Because it starts with a
        /// slash, site + ApplicationName forms the configuration location used by the section
        /// lookups.
        /// </summary>
        private const string ApplicationName = "/DaltatorWebAdmin";

        /// <summary>
        /// Appends an anonymous Operation/Result row, then selects it and scrolls to it so the
        /// latest step stays visible. The two flags pick one of four labels. isError false gives
        /// "Success" and isError true gives "Failed"; with successtoTrue set, the same cases read
        /// "TRUE" and "FALSE".
        /// </summary>
        private void AddMessage(string text, bool isError, bool successtoTrue = false)
        {
            Registrator.GetLog().Trace("AddMessage - > Operation:{0} Result:{1}", text, isError);
            listView.Items.Add(new { Operation = text, Result = isError ? (successtoTrue? "FALSE" : "Failed") : (successtoTrue ? "TRUE" : "Success") });
            listView.SelectedIndex = listView.Items.Count - 1;
            listView.ScrollIntoView(listView.SelectedItem);
        }

        /// <summary>
        /// Reads MajorVersion from the InetStp key under HKLM. A missing key gives false, and a
        /// version of 7 or higher gives true, so 10 passes and 6 fails. A missing or non-integer
        /// value makes the cast throw, and the catch logs it and returns false.
        /// </summary>
        public static bool IisInstalled()
        {
            try
            {
                Registrator.GetLog().Trace("IisInstalled>>");
                using (RegistryKey iisSetup = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp"))
                {
                    if (iisSetup != null)
                    {
                        var val = (int)iisSetup.GetValue("MajorVersion");
                        Registrator.GetLog().Trace("IisInstalled>> Val:{0}", val);
                        var retval = val >= 7;
                        Registrator.GetLog().Trace("retval>> Val:{0}", retval);
                        return retval;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                Registrator.GetLog().Error(e, "IisInstalled | ");
                return false;
            }
        }

        /// <summary>
        /// Read by Button_Click and by the Closing handler. It stays NotInstalled until ChangeState
        /// assigns another value.
        /// </summary>
        private ActionState _actionState = ActionState.NotInstalled;
        /// <summary>
        /// Lower bound in bytes for uploadReadAheadSize. Both Button_Click and IsUpdateRequired
        /// compare the parsed attribute value against it.
        /// </summary>
        private const int MinUploadReadAheadSize = 102400;

        /// <summary>
        /// Hooks Escape-to-close and the close guard. Close raises Closing, so the upgrade warning
        /// also stops Escape.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            PreviewKeyDown += HandleEsc;
            Closing += windows_Closing;
            
        }

        /// <summary>
        /// Treats ASP.NET 4.0 as registered when at least one application pool has
        /// ManagedRuntimeVersion "v4.0". A pool list without one, or any exception from
        /// ServerManager, gives false.
        /// </summary>
        public static bool IsAspNetRegistered()
        {
            try
            {
                using (ServerManager server = new ServerManager())
                {
                    return server.ApplicationPools.Any(pool => pool.ManagedRuntimeVersion == "v4.0");
                }
            }
            catch (Exception ex)
            {
                Registrator.GetLog().Error(ex, "IsAspNetRegistered");
            }
            return false;
        }

        public static void Check()
        {
            using (ServerManager server = new ServerManager())
            {
                ;
            }
        }

        /// <summary>
        /// Sets the starting state from the server's current setup. A missing ASP.NET 4.0 pool or a
        /// missing site ends in FatalError. Otherwise the presence of the application chooses
        /// between NotInstalled and the result of IsUpdateRequired. Exceptions are logged as
        /// warnings and leave the last state that was set.
        /// </summary>
        public void PreCheck()
        {
            Registrator.GetLog().Trace("PreCheck>>");
            try
            {
                if (!IisInstalled())
                {
                    ChangeState(ActionState.FatalError);
                    AddMessage("The IIS service was not found on this computer", true);
                    Registrator.GetLog().Error("The IIS service was not found on this computer");
                }

                if (!IsAspNetRegistered())
                {
                    ChangeState(ActionState.FatalError);
                    AddMessage("ASP.Net 4.0 is not registered for the IIS Service (See KB article)", true);
                    Registrator.GetLog().Error("ASP.Net 4.0 is not registered for the IIS Service (See KB article)");
                    return;
                }
                using (var manager = new ServerManager())
                {
                    // Looks the site up by its usual name first, then falls back to the site with
                    // Id 1; Button_Click and IsUpdateRequired use the same rule.
                    var site = manager.Sites["Default Web Site"];
                    if (site == null)
                    {
                        foreach (var site2 in manager.Sites)
                        {
                            if (site2.Id == 1)
                            {
                                site = site2;
                                break;
                            }
                        }
                    }

                    if (site == null)
                    {
                        ChangeState(ActionState.FatalError);
                        AddMessage("The Default Web Site for IIS was not found", true);
                        Registrator.GetLog().Error("The Default Web Site for IIS was not found");
                        return;
                    }

                    var webPortalFound = false;
                    // Only the path is compared, so a matching application counts as installed
                    // whatever its pool; the detailed checks are left to IsUpdateRequired.
                    foreach (var application in site.Applications)
                    {
                        if (string.Compare(application.Path, ApplicationName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            webPortalFound = true;
                            break;
                        }

                    }
                    if (webPortalFound)
                    {
                        bool updateRequired = IsUpdateRequired();
                        // IsUpdateRequired returns true on any exception, so an unreadable setting
                        // shows Upgrade rather than Up to date.
                        ChangeState(updateRequired ? ActionState.UpdateRequired : ActionState.UpToDate);
                        // Passes successtoTrue, so the row reads "TRUE" instead of "Success".
                        AddMessage("The Daltator Administration Web Portal is installed on this computer", false, true);
                        Registrator.GetLog().Trace("The Daltator Administrator Console is already installed on this computer");
                    }
                    else
                    {
                        ChangeState(ActionState.NotInstalled);
                    }
                }

                Registrator.GetLog().Trace("PreCheck<<");
            }
            catch (Exception ex)
            {
                Registrator.GetLog().Warn(ex, "PreCheck<<");
            }
        }

        /// <summary>
        /// Stores the state first, so the Closing handler and Button_Click see it, then sets the
        /// status run, text, error panel and button for that state. The button label says what
        /// Button_Click will do: Install and Upgrade run the configuration steps, and Close closes
        /// the window.
        /// </summary>
        private void ChangeState(ActionState state)
        {
            _actionState = state;

            switch (state)
            {
                case ActionState.None:
                    statusRun.Text = "Working...";
                    statusRun.Foreground = SystemColors.WindowTextBrush;
                    statusText.Text = "Please wait for the tool to validate the installation requirements.";
                    statusText.Visibility = Visibility.Visible;
                    statusError.Visibility = Visibility.Collapsed;
                    installButton.Content = "Close";
                    installButton.IsEnabled = false;
                    break;

                case ActionState.FatalError:
                    statusRun.Text = "Error";
                    statusRun.Foreground = Brushes.Red;
                    statusText.Visibility = Visibility.Collapsed;
                    statusError.Visibility = Visibility.Visible;
                    installButton.Content = "Close";
                    installButton.IsEnabled = true;
                    // Runs on every entry to FatalError, including each failed step in
                    // Button_Click.
                    ConfigDumper.DumpConfig();
                    break;

                case ActionState.NotInstalled:
                    statusRun.Text = "Not installed";
                    statusRun.Foreground = SystemColors.WindowTextBrush;
                    statusText.Text = "Click Install to deploy the Daltator Web Portal on this computer.";
                    statusText.Visibility = Visibility.Visible;
                    statusError.Visibility = Visibility.Collapsed;
                    installButton.Content = "Install";
                    installButton.IsEnabled = true;
                    break;

                case ActionState.UpdateRequired:
                    statusRun.Text = "Upgrade required";
                    statusRun.Foreground = SystemColors.WindowTextBrush;
                    statusText.Text = "Click Upgrade to upgrade the Daltator Web Portal on this computer.";
                    statusText.Visibility = Visibility.Visible;
                    statusError.Visibility = Visibility.Collapsed;
                    installButton.Content = "Upgrade";
                    installButton.IsEnabled = true;
                    break;

                case ActionState.UpToDate:
                    statusRun.Text = "Up to date";
                    statusRun.Foreground = SystemColors.WindowTextBrush;
                    statusText.Text = "Daltator Web Portal is installed and up-to-date. Click Close to exit the tool.";
                    statusText.Visibility = Visibility.Visible;
                    statusError.Visibility = Visibility.Collapsed;
                    installButton.Content = "Close";
                    installButton.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Escape goes through Close, so windows_Closing still applies and keeps the window open
        /// while an upgrade is pending.
        /// </summary>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Cancels every close attempt, whether from Escape, the button or the title bar, while the
        /// state is UpdateRequired. Once Button_Click moves to UpToDate or FatalError, the window
        /// can close.
        /// </summary>
        private void windows_Closing(object sender, CancelEventArgs e)
        {
            if (_actionState == ActionState.UpdateRequired)
            {
                MessageBox.Show("The Daltator Web Portal must be updated.\r\nClose this dialog and click Upgrade button to complete the upgrade of Daltator Administrator.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs the configuration steps in order: pool, application and session timeout,
        /// authentication, ISAPI/CGI restrictions, headers, then upload read-ahead size. Each step
        /// opens its own ServerManager and commits on its own. A failure sets FatalError, adds a
        /// Failed row and returns, leaving changes from earlier steps committed. In any state other
        /// than NotInstalled or UpdateRequired, the button just closes the window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Registrator.GetLog().Trace("Button_Click>>");

            if (_actionState == ActionState.NotInstalled || _actionState == ActionState.UpdateRequired)
            {
                // Clears the rows added by PreCheck, so the list shows only this run.
                listView.Items.Clear();

                // Get IIS site
                var site = string.Empty;
                try
                {
                    // The site name found here becomes the prefix of every configuration path
                    // below. An exception while reading sites is logged and then handled like a
                    // missing site.
                    using (var manager = new ServerManager())
                    {
                        var iisSite = manager.Sites["Default Web Site"];
                        if (iisSite == null)
                        {
                            foreach (var site2 in manager.Sites)
                            {
                                if (site2.Id == 1)
                                {
                                    site = site2.Name;
                                    break;
                                }
                            }
                        }
                        else site = "Default Web Site";
                    }
                }
                catch (Exception ex)
                {
                    Registrator.GetLog().Warn(ex, "Get default site>>");
                }
                if (string.IsNullOrWhiteSpace(site))
                {
                    ChangeState(ActionState.FatalError);
                    AddMessage("The Default Web Site for IIS was not found", true);
                    Registrator.GetLog().Error("The Default Web Site for IIS was not found");
                    return;
                }

                // Default idle timeout of 60 minutes for a new pool. For an existing pool it is
                // replaced by that pool's value and later copied to the session timeout.
                var iisTimeout = new TimeSpan(0, 60, 0);
                try
                {
                    // Create IIS application pool
                    Registrator.GetLog().Trace("Create IIS application pool>>");
                    using (var serverManager = new ServerManager())
                    {
                        ApplicationPool clientPool = null;
                        foreach (var pool in serverManager.ApplicationPools)
                        {
                            if (string.Compare(pool.Name, PoolName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                clientPool = pool;
                                break;
                            }
                        }

                        // A new pool gets the default timeout, the .NET 4.0 runtime and the
                        // Integrated pipeline. An existing pool keeps its runtime and timeout and
                        // is only switched to Integrated when needed, with a commit just when
                        // something changed.
                        if (clientPool == null)
                        {
                            var appPool = serverManager.ApplicationPools.Add(PoolName);
                            appPool.ProcessModel.IdleTimeout = iisTimeout;
                            appPool.ManagedRuntimeVersion = "v4.0";
                            appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                            // Committed right away, so the pool exists in the configuration that
                            // the next step's own ServerManager reads.
                            serverManager.CommitChanges();
                        }
                        else
                        {
                            iisTimeout = clientPool.ProcessModel.IdleTimeout;
                            if (clientPool.ManagedPipelineMode != ManagedPipelineMode.Integrated)
                            {
                                clientPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                                
                                serverManager.CommitChanges();
                            }

                        }
                    }

                    AddMessage("Create IIS application pool", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Create IIS application pool", true);
                    Registrator.GetLog().Error(ex, "Create IIS application pool>>");
                    return;
                }

                try
                {
                    Registrator.GetLog().Trace("Register Daltator Administrator Console IIS application>>");
                    using (var serverManager = new ServerManager())
                    {
                        // Uses the name found at the start, which may be the Id 1 site under a
                        // different name.
                        var siteObj = serverManager.Sites[site];
                        // CodeBase is a URI, so whichever of the two prefixes the directory string
                        // carries is cut off. For example, "file:\C:\Tools" loses 6 characters and
                        // becomes "C:\Tools", and appending "\WebAdmin" gives the physical path
                        // "C:\Tools\WebAdmin".
                        var pathService = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                        if (pathService.StartsWith("file:///"))
                            pathService = pathService.Remove(0, 8);
                        if (pathService.StartsWith("file:\\"))
                            pathService = pathService.Remove(0, 6);
                        pathService += @"\WebAdmin";

                        bool found = false;
                        foreach (var app in siteObj.Applications)
                        {
                            if (string.Compare(app.Path, ApplicationName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                found = true;
                                break;
                            }
                        }
                        // An existing application is left as it is, including its physical path
                        // and pool; only a new one gets the path above and PoolName.
                        if (!found)
                        {
                            var application = siteObj.Applications.Add(ApplicationName, pathService);
                            application.ApplicationPoolName = PoolName;
                            serverManager.CommitChanges();
                        }

                        // The configuration path is the site name joined to the application path,
                        // e.g. "Default Web Site/DaltatorWebAdmin". The sessionState section may
                        // be absent, and then the timeout step is skipped.
                        var config = serverManager.GetWebConfiguration(site + ApplicationName);
                        var sessionStateSection =
                            config == null ? null : GetConfigSection(config, @"system.web/sessionState");
                        // A zero idle timeout leaves the session timeout untouched. Otherwise the
                        // pool value is copied, so a 20-minute pool timeout sets a 20-minute
                        // session timeout, which is what IsUpdateRequired later compares.
                        if (iisTimeout.TotalMinutes > 0 && sessionStateSection != null)
                        {
                            sessionStateSection.SetAttributeValue("timeout", iisTimeout);
                            serverManager.CommitChanges();
                        }
                    }

                    AddMessage("Register Daltator Administrator Console IIS application", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Register Daltator Administrator Console IIS application", true);
                    Registrator.GetLog().Error(ex, "Register Daltator Administrator Console IIS application>>");
                    return;
                }

                try
                {
                    Registrator.GetLog().Trace("Enable windows/anonymous>>");
                    using (var serverManager = new ServerManager())
                    {
                        var config = serverManager.GetApplicationHostConfiguration();
                        // Both authentication sections are read from applicationHost with the
                        // site/application location, so these settings apply to this application
                        // only.
                        var anonymousAuthenticationSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", site + ApplicationName);
                        anonymousAuthenticationSection["enabled"] = true;
                        anonymousAuthenticationSection["userName"] = "IUSR";

                        var windowsAuthenticationSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", site + ApplicationName);
                        windowsAuthenticationSection["enabled"] = true;
                        windowsAuthenticationSection["useKernelMode"] = true;


                        // The authentication mode is written through the application's web
                        // configuration only when that section exists. All changes in this step
                        // are committed together.
                        var webConfiguration = serverManager.GetWebConfiguration(site + ApplicationName);
                        var authenticationSection = webConfiguration == null ? null : GetConfigSection(webConfiguration, @"system.web/authentication");
                        if (authenticationSection != null)
                        {
                            authenticationSection.SetAttributeValue("mode", FormsAuthPassiveRedirectMode.None);
                        }

                        serverManager.CommitChanges();
                    }

                    // On success both rows are reported; the failure path reports the same two
                    // rows in reverse order.
                    AddMessage("Enable Anonymous Authentication", false);
                    AddMessage("Enable Windows Authentication", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Enable Windows Authentication", true);
                    AddMessage("Enable Anonymous Authentication", true);
                    Registrator.GetLog().Error(ex, "Enable windows/anonymous>>");
                    return;
                }

                try
                {
                    // Enable ISAPI/CGI restrictions for ASP.NET
                    Registrator.GetLog().Trace("Enable ISAPI/CGI restrictions for ASP.NET>>");
                    using (var serverManager = new ServerManager())
                    {
                        var config = serverManager.GetApplicationHostConfiguration();
                        // This section is read without a location, so every ISAPI/CGI entry on the
                        // server is marked allowed, not just those for this application.
                        var isapiCgiRestrictionSection = config.GetSection("system.webServer/security/isapiCgiRestriction");
                        var isapiCgiRestrictionCollection = isapiCgiRestrictionSection.GetCollection();
                        foreach (ConfigurationElement isapiCgiRestriction in isapiCgiRestrictionCollection)
                        {
                            isapiCgiRestriction.SetAttributeValue("allowed", true);
                        }
                        var isapiCgiRestrictionElement = isapiCgiRestrictionCollection.CreateElement("add");
                        serverManager.CommitChanges();
                    }

                    AddMessage("Enable ISAPI/CGI restrictions for ASP.NET", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Enable ISAPI/CGI restrictions for ASP.NET", true);
                    Registrator.GetLog().Error(ex, "Enable ISAPI/CGI restrictions for ASP.NET>>");
                    return;
                }

                try
                {
                    Registrator.GetLog().Trace("Adjust HTTP headers>>");
                    using (var serverManager = new ServerManager())
                    {
                        HeadersSetting headerSettingHelper = new HeadersSetting();
                        // Header changes are delegated to HeadersSetting.Update. A commit happens
                        // only when it returns true, and a false result still reports success.
                        bool result = headerSettingHelper.Update(serverManager, site, ApplicationName);
                        if (result) 
                            serverManager.CommitChanges();
                    }
                    AddMessage("Adjust HTTP headers", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Adjust HTTP headers", true);
                    Registrator.GetLog().Error(ex, "Adjust HTTP headers>>");
                    return;
                }

                try
                {
                    Registrator.GetLog().Trace("Adjust UploadReadAheadSize<<");
                    using (var serverManager = new ServerManager())
                    {
                        var config = serverManager.GetApplicationHostConfiguration();
                        // Traced: a stored "49152" parses below MinUploadReadAheadSize, so it is
                        // raised to 102400 and committed. "200000" is left alone with no commit. A
                        // missing or non-numeric value is overwritten. A null section skips the
                        // step but still reports success.
                        var section = config.GetSection("system.webServer/serverRuntime", site + ApplicationName);
                        if (section != null)
                        {
                            var repubState = false;
                            var val = section.GetAttributeValue("uploadReadAheadSize")?.ToString();
                            if (val != null && int.TryParse(val, out var size))
                            {
                                if (size < MinUploadReadAheadSize)
                                {
                                    section.SetAttributeValue("uploadReadAheadSize", MinUploadReadAheadSize);
                                    repubState = true;
                                }
                            }
                            else
                            {
                                section.SetAttributeValue("uploadReadAheadSize", MinUploadReadAheadSize);
                                repubState = true;
                            }
                            if (repubState)
                            {
                                serverManager.CommitChanges();
                            }
                        }
                    }
                    AddMessage("Adjust UploadReadAheadSize", false);
                }
                catch (Exception ex)
                {
                    ChangeState(ActionState.FatalError);
                    // Failed configuration step
                    AddMessage("Adjust UploadReadAheadSize", true);
                    Registrator.GetLog().Error(ex, "Adjust UploadReadAheadSize>>");
                    return;
                }

                // Reached only when every step succeeded. UpToDate turns the button into Close and
                // lifts the close guard.
                AddMessage("The Daltator Administrator Console configuration completed successfully", false);
                ChangeState(ActionState.UpToDate);
                Registrator.GetLog().Trace("Button_Click<<");
            }
            else
            {
                Close();
            }
        }


        /// <summary>
        /// Opens the support article through the shell, which hands it to the default browser.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(@"https://support.example/kb/kb20181012-8/");
        }

        /// <summary>
        /// Opens the log directory through the shell; a null path falls back to the root of drive
        /// C.
        /// </summary>
        private void HyperlinkError_Click(object sender, RoutedEventArgs e)
        {
            var logPath = GetLogPath();
            var startPath = logPath ?? @"C:\";
            Process.Start(startPath);
        }

        /// <summary>
        /// Turns the log file path from Registrator.GetLogPath into its directory. If taking the
        /// directory throws, the file path is returned as it is. A null or empty path is returned
        /// unchanged, and an exception from GetLogPath is logged as a warning and gives null.
        /// </summary>
        private string GetLogPath()
        {
            try
            {
                // From NLog
                var logPath = Registrator.GetLogPath();
                if (!string.IsNullOrEmpty(logPath))
                {
                    try
                    {
                        logPath = Path.GetDirectoryName(logPath);
                    }
                    catch { }
                }
                return logPath;
            }
            catch (Exception ex)
            {
                Registrator.GetLog().Warn(ex, "GetLogPath");
            }
            return null;
        }

        /// <summary>
        /// Brings the window to the front once it has loaded, then clears Topmost so it does not
        /// stay above other windows.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Topmost = false;
        }

        /// <summary>
        /// Requires DataContext to be a VMWebConfig. Any other type makes the cast throw, and a
        /// null DataContext fails on the call.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = (VMWebConfig)DataContext;
            vm.InstallIIS();
        }

        /// <summary>
        /// Turns the not-found HResult into null, so callers can treat an absent section as
        /// optional. Any other exception is rethrown by the bare throw, which keeps its stack
        /// trace.
        /// </summary>
        private static ConfigurationSection GetConfigSection(Configuration config, string name, string locationPath)
        {
            try
            {
                return config.GetSection(name, locationPath);
            }
            catch (Exception ex)
            {
                if (ex.HResult == unchecked((int)0x80070490)) // Element not found (likely no feature in IIS)
                    return null;
                throw;
            }
        }
        /// <summary>
        /// Same handling as the overload above, for a section read without a location path.
        /// </summary>
        private static ConfigurationSection GetConfigSection(Configuration config, string name)
        {
            try
            {
                return config.GetSection(name);
            }
            catch (Exception ex)
            {
                if (ex.HResult == unchecked((int)0x80070490)) // Element not found (likely no feature in IIS)
                    return null;
                throw;
            }
        }
        /// <summary>
        /// Walks the settings that Button_Click writes, in the same order, and returns true at the
        /// first one that differs, logging which one. It returns false only when every check
        /// passes. Any exception, such as a cast on a missing attribute, is logged and also gives
        /// true, so errors lead to UpdateRequired rather than UpToDate.
        /// </summary>
        private static bool IsUpdateRequired()
        {
            try
            {
                using (var serverManager = new ServerManager())
                {
                    // Same site rule as PreCheck, written as a null-coalescing fallback to the
                    // site with Id 1.
                    var site = serverManager.Sites["Default Web Site"] ?? serverManager.Sites.FirstOrDefault(e => e.Id == 1);
                    if (site == null)
                    {
                        Registrator.GetLog().Trace("Default Web Site not found");
                        return true;
                    }

                    // The pool name must match PoolName exactly, including case.
                    var pool = serverManager.ApplicationPools.FirstOrDefault(e => string.Compare(e.Name, PoolName, StringComparison.Ordinal) == 0);
                        if (pool == null)
                        {
                            Registrator.GetLog().Trace("DaltatorWebAdminPool app pool not found");
                            return true;
                        }
                        if (pool.ManagedPipelineMode != ManagedPipelineMode.Integrated)
                        {
                            Registrator.GetLog().Trace("App pool is not in Integrated pipeline mode.");
                            return true;
                        }
                    
                    // Kept so the session timeout can be compared against it below.
                    var iisTimeout = pool.ProcessModel.IdleTimeout;

                    var app = site.Applications.FirstOrDefault(e =>
                        string.Compare(e.Path, ApplicationName, StringComparison.OrdinalIgnoreCase) == 0);
                    if (app == null)
                    {
                        Registrator.GetLog().Trace("/DaltatorWebAdmin application not found");
                        return true;
                    }

                    var config = serverManager.GetWebConfiguration(site.Name + ApplicationName);
                    var sessionStateSection = config == null ? null : GetConfigSection(config, @"system.web/sessionState");
                    if (sessionStateSection == null)
                    {
                        Registrator.GetLog().Trace("Session configuration is not found");
                        return true;
                    }
                    if (sessionStateSection["timeout"] == null)
                    {
                        Registrator.GetLog().Trace("Session timeout is not set");
                        return true;
                    }
                    // A zero pool idle timeout skips this comparison, matching Button_Click, which
                    // writes no session timeout in that case. Otherwise a 20-minute pool with a
                    // 30-minute session timeout requires an update.
                    if (iisTimeout.TotalMinutes > 0 && (TimeSpan) sessionStateSection["timeout"] != iisTimeout)
                    {
                        Registrator.GetLog().Trace(string.Format("Session timeout '{0}' is not equal to appPool idle timeoout: {1}", sessionStateSection["timeout"], iisTimeout));
                        return true;
                    }

                    var configuration = serverManager.GetApplicationHostConfiguration();
                    
                    var anonymousAuthenticationSection = configuration.GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name + ApplicationName);

                    if (anonymousAuthenticationSection == null)
                    {
                        Registrator.GetLog().Trace("AnonymousAuthentication is not found");
                        return true;
                    }

                    // The casts expect boolean attribute values; a null value throws, and the
                    // catch turns that into true.
                    if ((bool)anonymousAuthenticationSection["enabled"] == false)
                    {
                        Registrator.GetLog().Trace("AnonymousAuthentication is not enabled");
                        return true;
                    }

                    // Compared as a string, so a null userName also fails the check.
                    if (anonymousAuthenticationSection["userName"]?.ToString() != "IUSR")
                    {
                        Registrator.GetLog().Trace("AnonymousAuthentication user name is not IUSR");
                        return true;
                    }

                    var windowsAuthenticationSection = configuration.GetSection("system.webServer/security/authentication/windowsAuthentication", site.Name + ApplicationName);

                    if (windowsAuthenticationSection == null)
                    {
                        Registrator.GetLog().Trace("WindowsAuthentication is not found");
                        return true;
                    }

                    if ((bool)windowsAuthenticationSection["enabled"] == false)
                    {
                        Registrator.GetLog().Trace("WindowsAuthentication is not enabled");
                        return true;
                    }

                    if ((bool)windowsAuthenticationSection["useKernelMode"] == false)
                    {
                        Registrator.GetLog().Trace("WindowsAuthentication use kernel mode is not enabled");
                        return true;
                    }

                    // Only Forms mode counts as a mismatch; a missing section or any other mode
                    // passes.
                    var authenticationSection = config?.GetSection("system.web/authentication");
                    if (authenticationSection != null)
                    {
                        if (authenticationSection.GetAttributeValue("mode")?.ToString() == FormsAuthPassiveRedirectMode.Forms.ToString())
                        {
                            Registrator.GetLog().Trace("FormsAuthenticationSection is not disabled");
                            return true;
                        }
                    }

                    // Checks every entry server-wide, as Button_Click sets them all; a single
                    // disallowed entry requires an update.
                    var isapiCgiRestrictionSection = configuration.GetSection("system.webServer/security/isapiCgiRestriction");
                    var isapiCgiRestrictionCollection = isapiCgiRestrictionSection?.GetCollection();
                    if (isapiCgiRestrictionCollection != null)
                        foreach(ConfigurationElement isapiCgiRestriction in isapiCgiRestrictionCollection)
                        {
                            if ((bool)isapiCgiRestriction.GetAttributeValue("allowed") == false)
                            {
                                Registrator.GetLog().Trace("IsapiCgiRestriction is not allowed");
                                return true;
                            }
                        }

                    var headerSettingHelper = new HeadersSetting();
                    if (headerSettingHelper.IsUpdateRequired(serverManager, site.Name, ApplicationName))
                    {
                        Registrator.GetLog().Trace("Headers require update.");
                        return true;
                    }

                    // A missing section, an absent or non-numeric value, or a value below 102400
                    // each return true.
                    var section = configuration.GetSection("system.webServer/serverRuntime", site.Name + ApplicationName);
                    if (section == null)
                    {
                        Registrator.GetLog().Trace("serverRuntime is not found");
                        return true;
                    }
                    var val = section.GetAttributeValue("uploadReadAheadSize")?.ToString();
                    if (val == null || !int.TryParse(val, out var size))
                    {
                        Registrator.GetLog().Trace("serverRuntime value could not be parsed: '" + val + "'");
                        return true;
                    }
                    if (size < MinUploadReadAheadSize)
                    {
                        Registrator.GetLog().Trace(string.Format("serverRuntime value is lower than min value: '{0}'",size));
                        return true;
                    }

                    // Reached only when every check above passed, which PreCheck turns into
                    // UpToDate.
                    return false;
                }
            }
            catch (Exception ex)
            {
                Registrator.GetLog().Warn(ex, "IsUpdateRequired");
                return true;
            }
        }

    }
}
