/*
 * Drives a WPF page that checks which PowerShell modules, one package and several MSI products are
 * present at acceptable versions, and offers commands to install or replace them. Detection runs
 * in CheckInstalledComponents on a background task started by CheckInstalledComponentsInit. It
 * fills the Is* flags and stored MSI product codes, which the computed Visibility properties and
 * the CanExecute predicates read. Each install command first calls NeedToCloseCheck. Its
 * Install*Command method then sets IsBusy, may stop the service and close the console window,
 * removes legacy copies and installs through PowerShell, usually via InstallModule. A continuation
 * on the UI synchronization context clears IsBusy, calls Notify, and either shows the error text
 * or starts a new scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.ResourceUsage;

namespace Cyverex.CheckPreRequisites
{
    /// <summary>
    /// Derives from VMBase, whose Notify is the only change signal used here. The many
    /// auto-properties and computed visibilities raise nothing themselves, so the page sees new
    /// values only after a Notify call.
    /// </summary>
    public class CheckPreReqViewModel: VMBase
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Binds to the same user32 FindWindow entry point with an IntPtr first argument, so
        /// IntPtr.Zero can be passed for the class name and the lookup matches on the window
        /// caption alone.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError =true)]
        static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        /// <summary>
        /// Used only to send WM_CLOSE to the console window. SendMessage waits until that window's
        /// thread has handled the message, but not until the process exits.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg,
IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Standard Windows message that asks a window to close, as if the user pressed its close
        /// button; the target window may still prompt or refuse.
        /// </summary>
        const uint WM_CLOSE = 0x10;

        /// <summary>
        /// Set true at the start of every background install or scan and false in its UI-thread
        /// continuation. Every CanExecute predicate here reads it, so all commands are disabled
        /// while work runs.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            // Notify runs on whichever thread sets the value; for true that is inside the task
            // body started by an Install*Command method or by CheckInstalledComponentsInit.
            set { _isBusy = value;  Notify(""); }
        }

        /// <summary>
        /// Service that CloseServiceAndConsole stops and ConsoleOrServiceRunning probes. If no
        /// service has this name, reading Status throws, and both methods treat that as not
        /// running.
        /// </summary>
        private const string ServiceName = "CyverexAdminService";
        /// <summary>
        /// Exact caption matched by FindWindowByCaption. A window whose title differs in any way is
        /// not found, so it is neither reported as running nor closed.
        /// </summary>
        private const string ConsoleTitle = "Daltator Administrator Console";
        /// <summary>
        /// Compared with a strict greater-than against the host version string in
        /// CheckInstalledComponents. The resulting IsWMF51Installed flag gates the MSOnline,
        /// Skype-named and EXO visibilities and the CanExecute of InstallTeamsOnline.
        /// </summary>
        private const string MinWMFVersion = "5.1.0.0";
        /// <summary>
        /// A lower bound, not a pin. An MSOnline module or MSI at this version or above counts as
        /// current, and anything lower as legacy. InstallMSOnlineModule installs MSOnline with no
        /// version limit.
        /// </summary>
        private const string MinMSOnlineVersion = "1.1.183.66";
        /// <summary>
        /// Pinned version. CheckInstalledComponents accepts ExchangeOnlineManagement only when its
        /// highest found version equals this, and InstallPSEXOModule passes it as -MaximumVersion.
        /// For example, a found 3.2.0 is flagged legacy, removed, and replaced by at most 3.1.0.
        /// </summary>
        private const string MinEXOVersion = "3.1.0";
        /// <summary>
        /// Pin for PowerShellGet: the scan requires an exact match, and the reinstall passes it as
        /// -MaximumVersion.
        /// </summary>
        private const string MinPowershellGetVersion = "2.2.5";
        /// <summary>
        /// Pin for MicrosoftTeams, used the same way as the other exact-match versions: equal means
        /// current, anything else legacy.
        /// </summary>
        private const string MinTeamsVersion = "4.9.3";
        /// <summary>
        /// Handed to Process.Start by the InstallWMF51 command; WMF itself is never installed by
        /// this code.
        /// </summary>
        private const string WMF51Url = "https://www.microsoft.com/en-us/download/details.aspx?id=54616";
        /// <summary>
        /// Lower bound for the MSI product checked under the Skype label. Below it the product is
        /// flagged legacy, and both the current and the legacy flag lead to its removal in the
        /// Teams flow.
        /// </summary>
        private const string MinSkypeVersion = "7.0.2374.2";
        /// <summary>
        /// Used two ways: the module scan needs the highest Microsoft.Online.SharePoint.PowerShell
        /// version to equal it exactly, while the MSI check treats it as a lower bound. It is also
        /// the -MaximumVersion for the reinstall.
        /// </summary>
        private const string MinSharePointOnlineVersion = "16.0.23109.12000";
        /// <summary>
        /// Pin for the Microsoft.SharePointOnline.CSOM package. It needs an exact match in the scan
        /// and fills the '{1}' placeholder of the InstallPackageOnline template.
        /// </summary>
        private const string MinSharePointOnlineCSOMVersion = "16.1.23109.12000";
        /// <summary>
        /// Opened by the GoToDetails command.
        /// </summary>
        private const string KbOnlineUrl = "https://support.daltator.com/hc/en-us/articles/360016502352";
        /// <summary>
        /// Opened by InstallActiveDirectoryModule in place of any programmatic install.
        /// </summary>
        private const string KbActiveDirectoryUrl = "https://support.daltator.com/hc/en-us/articles/360016543272-Installing-Remote-Active-Directory-Tools-RSAT-";
        /// <summary>
        /// Product code of the MSOnline MSI from the last scan. It is written whenever that product
        /// is found, current or legacy, and InstallMSOnlineModule checks it with Guid.TryParse
        /// before passing it to msiexec.
        /// </summary>
        public string MsiLegacyMSOnlineId { get; set; }

        /// <summary>
        /// Detection results written by CheckInstalledComponents on a background task. A plain flag
        /// means an acceptable version was found; its Legacy counterpart means a version that the
        /// matching install path removes before reinstalling. These auto-properties raise no change
        /// event of their own.
        /// </summary>
        public bool IsWMF51Installed { get; set; }
        public bool IsPowerShellGetInstalled { get; set; }
        public bool IsMSOnlineInstalled { get; set; }
        public bool IsActiveDirectoryInstalled { get; set; }

        public bool IsEXOInstalled { get; set; }
        public bool IsTeamsInstalled { get; set; }
        /// <summary>
        /// Set by the module scan when MicrosoftTeams is found at any version other than
        /// MinTeamsVersion. InstallPSTeamsModule then runs the uninstall script before installing.
        /// </summary>
        public bool IsLegacyTeamsInstalled { get; set; }
        public bool IsSkypeInstalled { get; set; }
        public bool IsSharepointClientInstalled { get; set; }
        public bool IsSharepointOnlineInstalled { get; set; }
        public bool IsSharepointOnlineCSOMInstalled { get; set; }
        public bool IsLegacyEXOInstalled { get; set; }
        public bool IsLegacyMSOnlineInstalled { get; set; }
        /// <summary>
        /// Set only by the MSI check, together with IsLegacyMSOnlineInstalled, when the MSI version
        /// is below MinMSOnlineVersion. InstallMSOnlineModule needs both flags plus a parseable
        /// MsiLegacyMSOnlineId before it runs msiexec.
        /// </summary>
        public bool IsLegacyMSOnlineMsiInstalled { get; set; }
        public bool IsLegacySharepointOnlineCSOMInstalled { get; set; }
        public bool IsLegacySkypeInstalled { get; set; }
        /// <summary>
        /// Set whenever the SharePoint client MSI product is found, whatever its version.
        /// InstallSharePointOnlineCSOMPackage then removes it by MsiLegacySharepointClientId.
        /// </summary>
        public bool IsLegacySharepointClientInstalled { get; set; }
        public bool IsLegacySharepointOnlineInstalled { get; set; }
        public bool IsLegacySharepointOnlineMsiInstalled { get; set; }
        public bool IsLegacyPowerShellGetInstalled { get; set; }

        /// <summary>
        /// Product codes returned by ModulesVersion.GetProductInfo during the scan. Each one
        /// becomes the msiexec /x target in the install flow that removes that product.
        /// </summary>
        public string MsiLegacySkypeId { get; set; }
        public string MsiLegacySharepointClientId { get; set; }
        public string MsiLegacySharepointOnlineId { get; set; }

        public Window MW { get; set; }



        /// <summary>
        /// Visibility values are computed from the flags on every read. Having no backing field,
        /// they change on screen only after Notify, which the IsBusy setter and every continuation
        /// call.
        /// </summary>
        public Visibility InstallWMF51Visibility => IsWMF51Installed?Visibility.Collapsed:Visibility.Visible;
        public Visibility InstallPowerShellGetVisibility => IsPowerShellGetInstalled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DonePowerShellGetVisibility => IsPowerShellGetInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DoneWMF51Visibility => IsWMF51Installed ? Visibility.Visible : Visibility.Collapsed;
        private bool InstallWMF51Enabled()
        {
            return !IsBusy;
        }
        /// <summary>
        /// Each read of this property builds a new RCommand from an action and a CanExecute
        /// predicate. The action only passes WMF51Url to Process.Start: it sets no busy state,
        /// checks no service and starts no rescan, so the WMF flag stays as it was until Refresh or
        /// another successful install.
        /// </summary>
        public ICommand InstallWMF51 => new RCommand(
        () =>
        {

           Process.Start(WMF51Url);
        },
        () => InstallWMF51Enabled()
        );

        private bool InstallPowerShellGetEnabled()
        {
            return !IsBusy;
        }
        /// <summary>
        /// Same shape as the other install commands. It asks NeedToCloseCheck, returns if the user
        /// cancels, and otherwise starts the background install, telling it whether the service and
        /// console must be closed first.
        /// </summary>
        public ICommand InstallPowerShellGet => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstallPowerShellGetCommand(needtoClose);
        },
        () => InstallPowerShellGetEnabled()
        );
        /// <summary>
        /// The MSOnline install and done markers both stay hidden until WMF is detected, and
        /// RequireWMF51MSOnlineVisibility is shown in exactly that case.
        /// </summary>
        public Visibility InstallMSOnlineVisibility => IsWMF51Installed && !IsMSOnlineInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InstallActiveDirectoryVisibility => IsActiveDirectoryInstalled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DoneMSOnlineVisibility => IsWMF51Installed && IsMSOnlineInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DoneActiveDirectoryVisibility => IsActiveDirectoryInstalled? Visibility.Visible : Visibility.Collapsed;
        public Visibility RequireWMF51MSOnlineVisibility => IsWMF51Installed? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// This Skype-named pair is driven by IsTeamsInstalled, the flag the Teams install flow
        /// affects, and not by the Skype flags.
        /// </summary>
        public Visibility InstallSkypeOnlineVisibility => IsWMF51Installed && !IsTeamsInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DoneSkypeVisibility => IsWMF51Installed && IsTeamsInstalled ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The client pair follows the CSOM package flag, and that package is what
        /// InstallShareClient installs.
        /// </summary>
        public Visibility InstallSharepointClientVisibility => IsSharepointOnlineCSOMInstalled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DoneSharepointClientVisibility => IsSharepointOnlineCSOMInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InstallSharepointOnlineVisibility => IsSharepointOnlineInstalled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DoneSharepointOnlineVisibility => IsSharepointOnlineInstalled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A plain WMF flag for bindings; unlike InstallMSOnlineEnabledAndWMF51, it ignores IsBusy.
        /// </summary>
        public bool CanInstallMSOnline => IsWMF51Installed;
        /// <summary>
        /// CanExecute of InstallTeamsOnline only, so Teams cannot be installed before WMF is
        /// detected or while other work runs.
        /// </summary>
        public bool InstallMSOnlineEnabledAndWMF51()
        {
            return IsWMF51Installed && !IsBusy;
        }

        /// <summary>
        /// CanExecute for the MSOnline, Active Directory and both SharePoint commands; it reads
        /// only IsBusy, not IsWMF51Installed.
        /// </summary>
        private bool InstallMSOnlineEnabled()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Returns false only when the console or service is found and the user picks anything but
        /// OK. needtoClose is set before the prompt, so callers know whether CloseServiceAndConsole
        /// must run. When nothing is running there is no prompt, and the result is true with
        /// needtoClose false.
        /// </summary>
        private bool NeedToCloseCheck(out bool needtoClose)
        {
            needtoClose = ConsoleOrServiceRunning();
            if (needtoClose)
            {
                if (MessageBox.Show("For installing required components we must stop Cyverex Administrator service and close console. Do you want to continue?", Properties.Resources.WindowTitle, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Upper limit for WaitForStatus in CloseServiceAndConsole; during these five minutes the
        /// background install is blocked.
        /// </summary>
        private static readonly TimeSpan SvcStopTimeout = new TimeSpan(hours: 0, minutes: 5, seconds: 0);

        /// <summary>
        /// Runs on the background install task before any uninstall or install step. It detects the
        /// window and the service again rather than reusing the earlier check. Every failure is
        /// logged and swallowed, so the install goes on even if nothing could be stopped.
        /// </summary>
        private void CloseServiceAndConsole()
        {
            Registrator.GetLog().Trace("CloseServiceAndConsole>>");
            ServiceController svc = null;
            try
            {
                bool isconsolerunning = false;
                bool issvcrunning = false;
                IntPtr handle = FindWindowByCaption(IntPtr.Zero, ConsoleTitle);
                isconsolerunning = !handle.Equals(IntPtr.Zero);

                svc = new ServiceController(ServiceName);
                try
                {
                    // Any state other than Stopped or StopPending counts as running, paused and
                    // start-pending included. Querying a service that does not exist throws and
                    // lands in the catch below.
                    issvcrunning = !svc.Status.Equals(ServiceControllerStatus.Stopped) && !svc.Status.Equals(ServiceControllerStatus.StopPending);
                }
                catch
                {
                    issvcrunning = false;
                }

                if (isconsolerunning)
                {
                    // The console is closed first. SendMessage returns once the window has handled
                    // WM_CLOSE, which may be before its process has ended.
                    SendMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }

                if (issvcrunning)
                {
                    // Stop is never called on a service that is already stopping, because
                    // issvcrunning excludes StopPending. WaitForStatus throws when the timeout
                    // passes, and the outer catch only logs that exception.
                    svc.Stop();
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, SvcStopTimeout);

                    if (svc.Status != ServiceControllerStatus.Stopped)
                    {
                        Registrator.GetLog().Trace("CloseServiceAndConsole: Service did not stop within timeout: {0}", SvcStopTimeout);
                    }
                    else
                    {
                        // Fixed ten-second pause after the service reaches Stopped, before control
                        // returns to the uninstall or install step.
                        System.Threading.Thread.Sleep(10000);
                    }
                }
            }
            catch (Exception exc)
            {
                Registrator.GetLog().Trace(exc, "CloseServiceAndConsole>>");
            }
            finally
            {
                // Dispose failures are ignored so the finally block adds no exception of its own.
                if (svc != null)
                {
                    try
                    {
                        svc.Dispose();
                    }
                    catch { }
                }
            }
        }

        public ICommand InstallMSOnline => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstallMSOnlineCommand(needtoClose);
        },
        () => InstallMSOnlineEnabled()
        );

        /// <summary>
        /// This path also shows the close prompt and stops the service, even though its install
        /// step only opens a web page.
        /// </summary>
        public ICommand InstallActiveDirectory => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstallActiveDirectoryCommand(needtoClose);
        },
        () => InstallMSOnlineEnabled()
        );

        /// <summary>
        /// Read-only twin of the detection in CloseServiceAndConsole, run on the UI thread before
        /// the prompt. Returns true when either the caption-matched window exists or the service is
        /// in any state except Stopped and StopPending.
        /// </summary>
        private bool ConsoleOrServiceRunning()
        {
            try
            {
                bool isconsolerunning = false;
                bool issvcrunning = false;
                IntPtr handle = FindWindowByCaption(IntPtr.Zero, ConsoleTitle);

                isconsolerunning = !handle.Equals(IntPtr.Zero);

                try
                {
                    // A service name that is not installed makes Status throw, and that is treated
                    // as not running.
                    var svc = new ServiceController(ServiceName);
                    issvcrunning = !svc.Status.Equals(ServiceControllerStatus.Stopped) && !svc.Status.Equals(ServiceControllerStatus.StopPending);
                }
                catch
                {
                    issvcrunning = false;
                }
                return isconsolerunning || issvcrunning;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns true without prompting or closing anything.
        /// </summary>
        private bool ConfirmAndClose()
        {
            var ok = true;
            return ok;
        }

        /// Uninstall legacy product by using product ID and msiexec
        private void UninstallModuleByProductId(string prodId)
        {
            // Removes an MSI product silently. prodId must parse as a GUID or nothing runs;
            // msiexec is started from the system folder with /x (uninstall) and /qn (no UI), and
            // the call blocks until it exits. The exit code is not read and exceptions are only
            // logged, so callers go on to their next step whatever the outcome.
            try
            {
                Registrator.GetLog().Trace("Uninstall Legacy MSI {0}>>", prodId);

                // Guid.TryParse accepts the braced and plain forms. Any other text, empty
                // included, is logged and skipped, so only a GUID ever reaches the msiexec command
                // line.
                if (!Guid.TryParse(prodId, out _))
                {
                    Registrator.GetLog().Trace("Uninstall Legacy MSI<< invalid product id");
                    return;
                }

                string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System); 
                // The product code is placed unquoted after /x; the GUID check above ensures it
                // contains no spaces.
                ProcessStartInfo startInfo = new ProcessStartInfo($"{systemFolder}/msiexec.exe", $"/x {prodId} /qn");
                
                var proc =  Process.Start(startInfo);
                if (proc != null)
                {
	                // Blocks the background task until msiexec exits, so the next uninstall or
	                // install never runs alongside it.
	                proc.WaitForExit();
                    proc.Dispose();
    				proc = null;
                }
                Registrator.GetLog().Trace("Uninstall Legacy MSI<<");
            }
            catch (Exception exc)
            {
                Registrator.GetLog().Trace(exc, "Uninstall Legacy MSI<<");
            }
        }
        /// <summary>
        /// The only install command whose CanExecute also requires detected WMF.
        /// </summary>
        public ICommand InstallTeamsOnline => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstalTeamsModuleCommand(needtoClose);
        },
        () => InstallMSOnlineEnabledAndWMF51()
        );

        /// <summary>
        /// Background flow for Teams: set busy, optionally stop the service and console, remove the
        /// MSI whose code is in MsiLegacySkypeId, then reinstall MicrosoftTeams. strError is
        /// written inside the task and read in the continuation. The continuation runs on the
        /// synchronization context captured here, so this method must be called from the UI thread.
        /// </summary>
        private void InstalTeamsModuleCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;

                if (stopservice)
                    CloseServiceAndConsole();


                // Runs when either Skype flag is set, current or legacy; only a blank product code
                // skips it. A failed removal does not stop the Teams install.
                if ((IsLegacySkypeInstalled || IsSkypeInstalled) && !string.IsNullOrWhiteSpace(MsiLegacySkypeId))
                {
                    UninstallModuleByProductId(MsiLegacySkypeId);
                }

                strError = InstallPSTeamsModule();


            }).ContinueWith((x) =>
            {
                // Runs after the task on the UI context, whatever the task's outcome. It clears
                // busy, refreshes bindings, then either shows the error or starts a fresh scan.
                // After a failure the flags keep their earlier values.
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, Properties.Resources.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                   CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// Removes any MicrosoftTeams version other than the pin, then installs with
        /// -MaximumVersion MinTeamsVersion. Returns empty on success and otherwise the first error
        /// text. An error from the uninstall returns early, so no install is tried after a failed
        /// removal.
        /// </summary>
        private string InstallPSTeamsModule()
        {
            Registrator.GetLog().Trace("InstallPSTeamsModule>>");

            string strError = string.Empty;
            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    if (IsLegacyTeamsInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy MicrosoftTeams>>");
                        // Commands are cleared before and after each script because AddScript
                        // appends to the pipeline, and a leftover entry would run again on the
                        // next Invoke. The error stream is cleared because records from an earlier
                        // Invoke on this instance would otherwise be read as this script's
                        // failure.
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        // UninstallModule is a script template whose '{0}' is swapped for the
                        // module name with string.Replace, so any other braces in the script stay
                        // literal.
                        PowerShellInstance.AddScript(Properties.Resources.UninstallModule.Replace("{0}", "MicrosoftTeams")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        // Non-terminating script errors arrive here rather than as exceptions.
                        // Only the first record is reported: its ErrorDetails message if it has
                        // one, otherwise its exception message.
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy MicrosoftTeams>>:{0}", err);
                            }
                            // If neither message has text, the blank result reaches the
                            // continuation, and the continuation then treats the step as a
                            // success.
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy MicrosoftTeams<<");
                    }

                    Registrator.GetLog().Trace("Install MicrosoftTeams>>");
                    PowerShellInstance.Commands.Clear();
                    // InstallModule opens its own PowerShell instance, so nothing from this one
                    // carries over. The whole argument is spliced into the install template, for
                    // example 'MicrosoftTeams -MaximumVersion 4.9.3 ', extra parameters included.
                    strError = InstallModule($"MicrosoftTeams -MaximumVersion {MinTeamsVersion} ");
                    Registrator.GetLog().Trace("Install MicrosoftTeams<<");
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallMicrosoftTeamsModule");
                    // Terminating errors thrown by Invoke come here, and their message becomes the
                    // text shown to the user.
                    strError = e.Message;
                }
            }

            Registrator.GetLog().Trace("InstallPSMicrosoftTeams<<");
            return strError;
        }


        /// <summary>
        /// Runs the CSOM package flow, InstallSharePointOnlineCSOMCommand.
        /// </summary>
        public ICommand InstallShareClient => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstallSharePointOnlineCSOMCommand(needtoClose);
        },
        () => InstallMSOnlineEnabled()
        );

        /// <summary>
        /// Runs the module flow for Microsoft.Online.SharePoint.PowerShell.
        /// </summary>
        public ICommand InstallShareOnline => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstallSharePointOnlineCommand(needtoClose);
        },
        () => InstallMSOnlineEnabled()
        );


        /// <summary>
        /// A plain WMF flag for bindings; the CanExecute of InstallEXOModule checks only IsBusy.
        /// </summary>
        public bool CanInstallEXO => IsWMF51Installed;

        /// <summary>
        /// Opens the KbOnlineUrl page through Process.Start; it changes no state.
        /// </summary>
        public ICommand GoToDetails => new RCommand(
            () =>
            {
                Process.Start(KbOnlineUrl);
            },
            () => !IsBusy
        );
        public Visibility DoneEXOVisibility => IsWMF51Installed && IsEXOInstalled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InstallEXOVisibility => IsWMF51Installed && !IsEXOInstalled ? Visibility.Visible : Visibility.Collapsed;

        public ICommand InstallEXOModule => new RCommand(
        () =>
        {
            bool needtoClose;
            if (!NeedToCloseCheck(out needtoClose))
                return;
            InstalEXOModuleCommand(needtoClose);
        },
        () => !IsBusy
        );

        /// <summary>
        /// Runs detection again without installing anything; disabled while busy.
        /// </summary>
        public ICommand Refresh => new RCommand(
        () =>
        {
            CheckInstalledComponentsInit();
        },
        () => !IsBusy
        );

        /// <summary>
        /// Does no detection itself. The owner must call CheckInstalledComponentsInit, and until
        /// then all Is* flags stay false.
        /// </summary>
        public CheckPreReqViewModel()
        {
        }

        /// <summary>
        /// Entry point for detection. It runs CheckInstalledComponents in a task with IsBusy set,
        /// then clears busy and calls Notify on the UI context captured at call time, which is what
        /// updates the computed visibilities. It returns before the scan finishes and must be
        /// called from the UI thread.
        /// </summary>
        public void CheckInstalledComponentsInit()
        {
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                CheckInstalledComponents();
            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// EXO background flow: same busy, stop, install and continuation steps as the Teams flow,
        /// but no MSI product is removed first.
        /// </summary>
        private void InstalEXOModuleCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();

                strError = InstallPSEXOModule();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, Properties.Resources.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// MSOnline background flow. The MSI and module removals happen inside
        /// InstallMSOnlineModule, and errors appear under a fixed caption instead of the resource
        /// title.
        /// </summary>
        private void InstallMSOnlineCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();


                strError = InstallMSOnlineModule();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, "Check Required Components", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// PowerShellGet background flow, using the same busy, stop, install and continuation
        /// steps.
        /// </summary>
        private void InstallPowerShellGetCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();


                strError = InstallPowerShellGetEXOModule();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, "Check Required Components", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// Same remove-then-install steps as InstallPSTeamsModule, applied to PowerShellGet pinned
        /// at MinPowershellGetVersion.
        /// </summary>
        private string InstallPowerShellGetEXOModule()
        {
            Registrator.GetLog().Trace("InstallPowerShellGetEXOModule>>");

            string strError = string.Empty;
            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    if (IsLegacyPowerShellGetInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy PowerShellGet>>");
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        PowerShellInstance.AddScript(Properties.Resources.UninstallModule.Replace("{0}", "PowerShellGet")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy PowerShellGet>>:{0}", err);
                            }
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy PowerShellGet<<");
                    }

                    Registrator.GetLog().Trace("Install PowerShellGet>>");
                    PowerShellInstance.Commands.Clear();
                    // The argument becomes 'PowerShellGet -MaximumVersion 2.2.5 ' inside the
                    // install template.
                    strError = InstallModule($"PowerShellGet -MaximumVersion {MinPowershellGetVersion} ");
                    Registrator.GetLog().Trace("Install PowerShellGet<<");
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallPowerShellGetEXOModule");
                    strError = e.Message;
                }
            }


            Registrator.GetLog().Trace("InstallPowerShellGetEXOModule<<");

            return strError;

        }
        /// <summary>
        /// Background flow for the CSOM package; its error dialog uses the same fixed caption as
        /// the other flows.
        /// </summary>
        private void InstallSharePointOnlineCSOMCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();


                strError = InstallSharePointOnlineCSOMPackage();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, "Check Required Components", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Background flow for the Microsoft.Online.SharePoint.PowerShell module.
        /// </summary>
        private void InstallSharePointOnlineCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();

                strError = InstallSharePointOnlineModule();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, "Check Required Components", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Its install step only opens a page and returns empty, so a run always ends in a rescan.
        /// IsActiveDirectoryInstalled changes only once the module is actually listed.
        /// </summary>
        private void InstallActiveDirectoryCommand(bool stopservice)
        {
            string strError = string.Empty;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                if (stopservice)
                    CloseServiceAndConsole();

                strError = InstallActiveDirectoryModule();

            }).ContinueWith((x) =>
            {
                IsBusy = false;
                Notify("");
                if (!string.IsNullOrWhiteSpace(strError))
                {
                    MessageBox.Show(strError, "Check Required Components", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    CheckInstalledComponentsInit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }


        /// <summary>
        /// Removes ExchangeOnlineManagement when the scan flagged a version other than the pin,
        /// then installs at most MinEXOVersion. An uninstall error returns before the install.
        /// </summary>
        private string InstallPSEXOModule()
        {
            Registrator.GetLog().Trace("InstallPSEXOModule>>");

            string strError = string.Empty;
            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    if (IsLegacyEXOInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy EXOModule>>");
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        PowerShellInstance.AddScript(Properties.Resources.UninstallModule.Replace("{0}", "ExchangeOnlineManagement")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy EXOModule>>:{0}", err);
                            }
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy EXOModule<<");
                    }

                    Registrator.GetLog().Trace("Install EXOModule>>");
                    PowerShellInstance.Commands.Clear();
                    // The argument becomes 'ExchangeOnlineManagement -MaximumVersion 3.1.0 '
                    // inside the install template.
                    strError = InstallModule($"ExchangeOnlineManagement -MaximumVersion {MinEXOVersion} "); 
                    Registrator.GetLog().Trace("Install EXOModule<<");
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallEXOModule");
                    strError = e.Message;
                }
            }

            Registrator.GetLog().Trace("InstallEXOModule<<");

            return strError;

        }

        /// <summary>
        /// Installs nothing: it opens the KB page and returns an empty string, which the caller
        /// treats as success. An exception from Process.Start faults the task; strError then stays
        /// empty and the continuation still rescans.
        /// </summary>
        private string InstallActiveDirectoryModule()
        {
            Registrator.GetLog().Trace("InstallActiveDirectoryModule>>");
            string strError = string.Empty;

            Process.Start(KbActiveDirectoryUrl);

            return strError;
        }

        /// <summary>
        /// Two removal stages, then an install. First comes an MSI uninstall when the scan found an
        /// old MSOnline MSI with a valid code, then the module uninstall script whenever legacy
        /// MSOnline is flagged, then InstallModule with no version limit. The MSI step's result is
        /// not checked, but a script error stops before the install.
        /// </summary>
        private string InstallMSOnlineModule()
        {
            Registrator.GetLog().Trace("InstallMSOnlineModule>>");
            string strError = string.Empty;

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    // All four conditions are needed: the module legacy flag, the MSI legacy flag,
                    // a non-blank code and a parseable GUID.
                    if (IsLegacyMSOnlineInstalled && IsLegacyMSOnlineMsiInstalled && !string.IsNullOrWhiteSpace(MsiLegacyMSOnlineId) && Guid.TryParse(MsiLegacyMSOnlineId, out _))
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy MSI MSOnlineModule>>");
                        string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                        ProcessStartInfo startInfo = new ProcessStartInfo($"{systemFolder}/msiexec.exe", $"/x {MsiLegacyMSOnlineId} /qn");
                        var proc = Process.Start(startInfo);
                        if (proc != null)
                        {
	                        proc.WaitForExit();
                            proc.Dispose();
        					proc = null;
                        }
                    Registrator.GetLog().Trace("Uninstall Legacy MSI MSOnlineModule<<");
                    }

                    // Runs after the MSI step too, because the module scan also sets
                    // IsLegacyMSOnlineInstalled for copies below the minimum and for copies
                    // outside Program Files, which report 1.0.0.1.
                    if (IsLegacyMSOnlineInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy MSOnlineModule>>");
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        PowerShellInstance.AddScript(Properties.Resources.UninstallModule.Replace("{0}", "MSOnline")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy MSOnlineModule>>:{0}", err);
                            }
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy MSOnlineModule<<");
                    }

                    Registrator.GetLog().Trace("Install MSOnlineModule>>");
                    // Unpinned: whatever version the install template resolves for MSOnline. The
                    // scan accepts any result at or above MinMSOnlineVersion.
                    strError = InstallModule("MSOnline");
                    Registrator.GetLog().Trace("Install MSOnlineModule<<");
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallMSOnlineModule");
                    strError = e.Message;
                }
            }
            return strError;
        }

        /// <summary>
        /// Same structure as InstallMSOnlineModule, applied to the SharePoint MSI and the
        /// Microsoft.Online.SharePoint.PowerShell module, but the reinstall is pinned.
        /// </summary>
        private string InstallSharePointOnlineModule()
        {
            Registrator.GetLog().Trace("InstallSharePointOnlineModule>>");
            string strError = string.Empty;

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    // Needs the module legacy flag, the MSI legacy flag, a non-blank code and a
                    // parseable GUID before msiexec runs.
                    if (IsLegacySharepointOnlineInstalled && IsLegacySharepointOnlineMsiInstalled && !string.IsNullOrWhiteSpace(MsiLegacySharepointOnlineId) && Guid.TryParse(MsiLegacySharepointOnlineId, out _))
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy MSI SharePointOnlineModule>>");
                        string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                        ProcessStartInfo startInfo = new ProcessStartInfo($"{systemFolder}/msiexec.exe", $"/x {MsiLegacySharepointOnlineId} /qn");
                        var proc = Process.Start(startInfo);
                        if (proc != null)
                        {
                            proc.WaitForExit();
                            proc.Dispose();
                            proc = null;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy MSI SharePointOnlineModule<<");
                    }

                    if (IsLegacySharepointOnlineInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy SharePointOnlineModule>>");
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        PowerShellInstance.AddScript(Properties.Resources.UninstallModule.Replace("{0}", "Microsoft.Online.SharePoint.PowerShell")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy SharePointOnlineModule>>:{0}", err);
                            }
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy SharePointOnlineModule<<");
                    }
                    Registrator.GetLog().Trace("Install SharePointOnlineModule>>");
                    // The argument becomes 'Microsoft.Online.SharePoint.PowerShell -MaximumVersion
                    // 16.0.23109.12000 ' inside the install template.
                    strError = InstallModule($"Microsoft.Online.SharePoint.PowerShell -MaximumVersion {MinSharePointOnlineVersion} ");
                    Registrator.GetLog().Trace("Install SharePointOnlineModule<<");
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallSharePointOnlineModule");
                    strError = e.Message;
                }
                
            }
            return strError;
        }

        /// <summary>
        /// Removes the SharePoint client MSI when present, uninstalls a CSOM package at a version
        /// other than the pin, then installs the pinned CSOM through InstallPackageOnline. It does
        /// not go through InstallModule, so PreInstallModule never runs for this package.
        /// </summary>
        private string InstallSharePointOnlineCSOMPackage()
        {
            Registrator.GetLog().Trace("InstallSharePointOnlineCSOMPackage>>");
            string strError = string.Empty;

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {

                    // UninstallModuleByProductId checks the GUID itself, and its outcome does not
                    // stop the steps below.
                    if (IsLegacySharepointClientInstalled && !string.IsNullOrWhiteSpace(MsiLegacySharepointClientId))
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy MSI SharePointOnlineClientModule>>");

                        UninstallModuleByProductId(MsiLegacySharepointClientId);

                        Registrator.GetLog().Trace("Uninstall Legacy MSI SharePointOnlineClientModule<<");

                    }

                    if (IsLegacySharepointOnlineCSOMInstalled)
                    {
                        Registrator.GetLog().Trace("Uninstall Legacy Microsoft.SharePointOnline.CSOM package>>");
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                        {
                            PowerShellInstance.Streams.Error.Clear();
                        }
                        // UninstallPackage is a package template; its '{0}' gets the package name.
                        PowerShellInstance.AddScript(Properties.Resources.UninstallPackage.Replace("{0}", "Microsoft.SharePointOnline.CSOM")).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                        {
                            var errRec = PowerShellInstance.Streams.Error[0];
                            var err = errRec.ErrorDetails?.Message;
                            if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                            {
                                err = errRec.Exception.Message;
                                Registrator.GetLog().Trace("Uninstall Legacy Microsoft.SharePointOnline.CSOM package>>:{0}", err);
                            }
                            return err;
                        }
                        Registrator.GetLog().Trace("Uninstall Legacy Microsoft.SharePointOnline.CSOM package<<");
                    }

                    Registrator.GetLog().Trace("Install Microsoft.SharePointOnline.CSOM package>>");
                    PowerShellInstance.Commands.Clear();
                    if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                    {
                        PowerShellInstance.Streams.Error.Clear();
                    }
                    // InstallPackageOnline has two placeholders: '{0}' takes the package name and
                    // '{1}' the pinned version, 16.1.23109.12000.
                    PowerShellInstance.AddScript(Properties.Resources.InstallPackageOnline.Replace("{0}", "Microsoft.SharePointOnline.CSOM").Replace("{1}", MinSharePointOnlineCSOMVersion)).Invoke();
                    PowerShellInstance.Commands.Clear();
                    if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                    {
                        var errRec = PowerShellInstance.Streams.Error[0];
                        var err = errRec.ErrorDetails?.Message;
                        if (string.IsNullOrWhiteSpace(err) && errRec.Exception != null && errRec.Exception.Message != null)
                        {
                            err = errRec.Exception.Message;
                            Registrator.GetLog().Trace("Install Microsoft.SharePointOnline.CSOM package>>:{0}", err);
                        }
                        return err;
                    }

                    Registrator.GetLog().Trace("InstallSharePointOnlineCSOMPackage<<");


                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "SharePointOnlineCSOMPackage");
                    strError = e.Message;
                }


            }
            return strError;
        }
        /// <summary>
        /// Shared install step. PreInstallModule runs first and any error from it aborts; then
        /// InstallModuleRaw, formatted with moduleName, runs in a fresh PowerShell instance. The
        /// result is null on success, otherwise the first error's text or an exception message.
        /// </summary>
        private string InstallModule(string moduleName)
        {
            Registrator.GetLog().Trace("InstallModule>> '{0}'", moduleName);
            string strError=null;

            strError = PreInstallModule();
            if(!string.IsNullOrWhiteSpace(strError))
            {
                return strError;
            }

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                try
                {
                    PowerShellInstance.Commands.Clear();
                    if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                    {
                        PowerShellInstance.Streams.Error.Clear();
                    }
                    // This template goes through string.Format, unlike the Replace-based ones.
                    // Literal braces in the resource must therefore be written '{{' and '}}', or
                    // Format throws FormatException, which the catch reports as the error.
                    PowerShellInstance.AddScript(
                        string.Format(Properties.Resources.InstallModuleRaw, moduleName)
                    ).Invoke();
                    PowerShellInstance.Commands.Clear();

                    if (PowerShellInstance.Streams.Error != null && PowerShellInstance.Streams.Error.Count > 0)
                    {
                        var errRec = PowerShellInstance.Streams.Error[0];
                        // strError is still null from the successful PreInstallModule and is
                        // overwritten only when error records exist. A clean run therefore returns
                        // null, which callers' IsNullOrWhiteSpace checks treat as success.
                        strError = errRec.ErrorDetails?.Message;
                        if (string.IsNullOrWhiteSpace(strError) && errRec.Exception != null && errRec.Exception.Message != null)
                        {
                            strError = errRec.Exception.Message;
                            Registrator.GetLog().Trace("InstallModule>>:{0}", strError);
                        }
                    }
                }
                catch (Exception e)
                {
                    Registrator.GetLog().Trace(e, "InstallModule");
                    strError = e.Message;
                }

                
            }
            Registrator.GetLog().Trace("InstallModule<<");
            return strError;
        }

        /// <summary>
        /// Runs the PreInstallModule resource script once per InstallModule call. Only a thrown
        /// exception counts as failure; its error stream is never read, so non-terminating errors
        /// let the install go ahead. Returns null on success.
        /// </summary>
        private string PreInstallModule()
        {
            try
            {
                using (PowerShell PowerShellInstance = PowerShell.Create())
                {
                    PowerShellInstance.Commands.Clear();
                    if (PowerShellInstance.Streams != null && PowerShellInstance.Streams.Error != null)
                    {
                        PowerShellInstance.Streams.Error.Clear();
                    }
                    PowerShellInstance.AddScript(
                        Properties.Resources.PreInstallModule
                    ).Invoke();
                }
            }
            catch (Exception e)
            {
                Registrator.GetLog().Trace(e, "PreInstallModule");
                return e.Message;
            }
            return null;
        }


        /// <summary>
        /// Runs on the task started by CheckInstalledComponentsInit. It reads the host version,
        /// lists modules and packages with all their version strings, classifies each by its
        /// minimum or pin, and finally checks four MSI products through ModulesVersion. Any
        /// exception ends the remaining checks: flags set before it stay set, and the rest keep
        /// their cleared values.
        /// </summary>
        private void CheckInstalledComponents()
        {
            // These flags are cleared first, so a component removed since the last scan is no
            // longer reported.
            IsWMF51Installed = false;
            IsMSOnlineInstalled = false;
            IsPowerShellGetInstalled = false;
            IsLegacyPowerShellGetInstalled = false;
            IsActiveDirectoryInstalled = false;
            IsEXOInstalled = false;
            IsLegacyMSOnlineInstalled = false;
            IsLegacyMSOnlineMsiInstalled = false;
            IsLegacyEXOInstalled = false;
            IsSkypeInstalled = false;
            IsSharepointClientInstalled = false;
            IsSharepointOnlineInstalled = false;
            IsLegacySharepointOnlineMsiInstalled = false;
            IsSharepointOnlineCSOMInstalled = false;
            IsLegacySharepointOnlineCSOMInstalled = false;

            // Parsing the constants happens outside the try below, so a malformed constant throws
            // out of the task before any PowerShell work.
            var minMSOnlineVersion = new Version(MinMSOnlineVersion);
            var minEXOVersion = new Version(MinEXOVersion);
            var minPowershellGetVersion = new Version(MinPowershellGetVersion);
            var minTeamsVersion = new Version(MinTeamsVersion);
            var minSkypeVersion = new Version(MinSkypeVersion);
            var minSharepointOnlineVersion = new Version(MinSharePointOnlineVersion);
            var minSharepointOnlineCSOMVersion = new Version(MinSharePointOnlineCSOMVersion);
            // Module names queried with Get-Module -ListAvailable; each name that returns results
            // becomes a key in installedDictionary.
            var modules = new List<string>
            {
                "PowerShellGet","MSOnline", "ActiveDirectory", "Microsoft.Online.SharePoint.PowerShell","ExchangeOnlineManagement","MicrosoftTeams"
            };
            // Names queried with Get-Package rather than Get-Module.
            var packages = new List<string>
            {
                "Microsoft.SharePointOnline.CSOM"
            };

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                // Maps each found module or package name to the distinct version strings reported
                // for it. A name with no results gets no key, which is why the blocks below test
                // ContainsKey first.
                var installedDictionary = new Dictionary<string, HashSet<string>>();
                try
                {
                    //Check WMF Version
                    Registrator.GetLog().Trace("GetPSVersion>>");
                    PowerShellInstance.Commands.Clear();
                    // The output is expected as a single string. A non-string result makes the
                    // cast below throw and ends the scan in the catch.
                    Collection<PSObject> psVer = PowerShellInstance.AddScript("(host).Version.ToString()").Invoke();
                    PowerShellInstance.Commands.Clear();

                    if (psVer != null && psVer.Count == 1)
                    {
                        var stringResult = (string)psVer[0].BaseObject;

                        var stringVer = new Version(stringResult);
                        var minVer = new Version(MinWMFVersion);
                        if (stringVer.CompareTo(minVer) > 0)
                        {
                            IsWMF51Installed = true;
                        }

                        Registrator.GetLog().Trace("CheckInstalledComponents>> Version: {0}", stringVer);
                    }
                    Registrator.GetLog().Trace("GetPSMajorVersion<<");

                    foreach (var module in modules)
                    {
                        Registrator.GetLog().Trace("GetModule>>{0}", module);
                        PowerShellInstance.Commands.Clear();
                        Collection<PSObject> modVer = PowerShellInstance.AddScript(
                            $"Get-Module {module} -ListAvailable | %{{ if($_ -ne $Null){{ if($_.ModuleBase.IndexOf($env:ProgramFiles) -eq -1){{ [System.Version]::new(1,0,0,1).ToString() }}else{{ $_.Version.ToString() }}  }} }}"
                            ).Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (modVer != null && modVer.Count > 0)
                        {
                            // Case-insensitive set, so the same version string from several
                            // locations is stored once; two copies outside Program Files both
                            // collapse to 1.0.0.1.
                            installedDictionary[module] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var psobject in modVer)
                            {
                                var ver = (string)(psobject.BaseObject);
                                installedDictionary[module].Add(ver);
                            }
                        }
                        Registrator.GetLog().Trace("GetModule<<");
                    }

                    foreach (var package in packages)
                    {
                        Registrator.GetLog().Trace("GetPackage>>{0}", package);
                        PowerShellInstance.Commands.Clear();
                        // Same location rule for packages, using the package Source path instead
                        // of ModuleBase.
                        Collection<PSObject> pkgVer = PowerShellInstance.AddScript($"Get-Package {package} | %{{ if($_ -ne $Null){{ if($_.Source.IndexOf($env:ProgramFiles) -eq -1){{ [System.Version]::new(1,0,0,1).ToString() }}else{{ $_.Version.ToString() }} }} }}").Invoke();
                        PowerShellInstance.Commands.Clear();
                        if (pkgVer != null && pkgVer.Count > 0)
                        {
                            installedDictionary[package] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var psobject in pkgVer)
                            {
                                var ver = (string)(psobject.BaseObject);
                                installedDictionary[package].Add(ver);
                            }
                        }
                        Registrator.GetLog().Trace("GetPackage<<");
                    }
                    if (installedDictionary.ContainsKey("MSOnline") && installedDictionary["MSOnline"].Count > 0)
                    {
                        var allvers = installedDictionary["MSOnline"];
                        // Seeding with the first element and then comparing against every element
                        // gives the maximum whatever the HashSet order. A string that Version
                        // cannot parse throws and ends the scan.
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }
                        if (maxVersion.CompareTo(minMSOnlineVersion) >= 0)
                        {
                            IsMSOnlineInstalled = true;
                        }
                        else
                        {
                            IsLegacyMSOnlineInstalled = true;
                        }
                    }

                    if (installedDictionary.ContainsKey("Microsoft.Online.SharePoint.PowerShell") && installedDictionary["Microsoft.Online.SharePoint.PowerShell"].Count > 0)
                    {
                        var allvers = installedDictionary["Microsoft.Online.SharePoint.PowerShell"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }

                        // Exact match required. Any other highest version, higher or lower, is
                        // legacy, so InstallSharePointOnlineModule uninstalls it and reinstalls at
                        // the pin.
                        if (maxVersion.CompareTo(minSharepointOnlineVersion) == 0)
                        {
                            IsSharepointOnlineInstalled = true;
                        }
                        else
                        {
                            IsLegacySharepointOnlineInstalled = true;
                        }
                    }
                    if (installedDictionary.ContainsKey("Microsoft.SharePointOnline.CSOM") && installedDictionary["Microsoft.SharePointOnline.CSOM"].Count > 0)
                    {
                        var allvers = installedDictionary["Microsoft.SharePointOnline.CSOM"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }

                        // Exact match with the CSOM pin. Anything else marks the package legacy,
                        // and the package uninstall script then runs before the pinned install.
                        if (maxVersion.CompareTo(minSharepointOnlineCSOMVersion) == 0)
                        {
                            IsSharepointOnlineCSOMInstalled = true;
                        }
                        else
                        {
                            IsLegacySharepointOnlineCSOMInstalled = true;
                        }
                    }
                    if (installedDictionary.ContainsKey("ActiveDirectory") && installedDictionary["ActiveDirectory"].Count > 0)
                    {
                        var allvers = installedDictionary["ActiveDirectory"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                            Registrator.GetLog().Trace("ActiveDirectory: {0}", curver.ToString());
                        }

                        IsActiveDirectoryInstalled = true;
                    }
                    if (installedDictionary.ContainsKey("ExchangeOnlineManagement") && installedDictionary["ExchangeOnlineManagement"].Count > 0)
                    {
                        var allvers = installedDictionary["ExchangeOnlineManagement"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }
                        if (maxVersion.CompareTo(minEXOVersion) == 0)
                        {
                            IsEXOInstalled = true;
                        }
                        else
                        {
                            IsLegacyEXOInstalled = true;
                        }
                    }
                    if (installedDictionary.ContainsKey("PowerShellGet") && installedDictionary["PowerShellGet"].Count > 0)
                    {
                        var allvers = installedDictionary["PowerShellGet"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }
                        // Exact match with 2.2.5. For example, a highest found 2.2.6 is legacy, so
                        // InstallPowerShellGetEXOModule runs the uninstall script and reinstalls
                        // with -MaximumVersion 2.2.5.
                        if (maxVersion.CompareTo(minPowershellGetVersion) == 0)
                        {
                            IsPowerShellGetInstalled = true;
                        }
                        else
                        {
                            IsLegacyPowerShellGetInstalled = true;
                        }
                    }
                    if (installedDictionary.ContainsKey("MicrosoftTeams") && installedDictionary["MicrosoftTeams"].Count > 0)
                    {
                        var allvers = installedDictionary["MicrosoftTeams"];
                        var maxVersion = new Version(allvers.First());
                        foreach (var ver in allvers)
                        {
                            var curver = new Version(ver);
                            if (curver.CompareTo(maxVersion) > 0)
                            {
                                maxVersion = curver;
                            }
                        }
                        // Exact match with 4.9.3. Any other highest version sets
                        // IsLegacyTeamsInstalled, which makes InstallPSTeamsModule uninstall
                        // before installing.
                        if (maxVersion.CompareTo(minTeamsVersion) == 0)
                        {
                            IsTeamsInstalled = true;
                        }
                        else
                        {
                            IsLegacyTeamsInstalled = true;
                        }
                    }

                    // MSOnline msi
                    if(ModulesVersion.GetProductInfo("{BBF5D0BF-D8AE-4E66-91AB-B7023C1F288C}", out string version, out string path, out string productId ))
                    {
                        // When ModulesVersion.GetProductInfo reports the product, its version
                        // string is parsed. At or above MinMSOnlineVersion it sets
                        // IsMSOnlineInstalled even if the module scan already set the legacy flag,
                        // so both flags can be true together.
                        var msonlineVersion = new Version(version);
                        if (msonlineVersion.CompareTo(minMSOnlineVersion) >= 0)
                        {
                            IsMSOnlineInstalled = true;
                        }
                        else
                        {
                            IsLegacyMSOnlineInstalled = true;
                            IsLegacyMSOnlineMsiInstalled = true;
                        }
                        // Stored whether the product is current or legacy; msiexec uses it only
                        // when the MSI legacy flag is set.
                        MsiLegacyMSOnlineId = productId;

                    }
                    // Skype
                    if(ModulesVersion.GetProductInfo("{F5F18B4D-D857-44CE-B722-42F58995A6CA}", out string skversion, out string skpath, out string skproductId))
                    {
                        // At or above MinSkypeVersion the product counts as current, otherwise as
                        // legacy. InstalTeamsModuleCommand removes it in either case, using the
                        // code stored below.
                        var skypeVersion = new Version(skversion);
                        if (skypeVersion.CompareTo(minSkypeVersion) >= 0)
                        {
                            IsSkypeInstalled = true;
                        }
                        else
                        {
                            IsLegacySkypeInstalled = true;
                        }
                        MsiLegacySkypeId = skproductId;
                    }
                    if (ModulesVersion.GetProductInfo("{05160000-1163-0000-1000-0000000FF1CE}", out string spversion, out string sppath, out string spproductId))
                    {
                        // Any version of this product marks the SharePoint client as legacy. The
                        // parsed version is never compared, but an unparsable string still throws
                        // here.
                        var SharepointClientVersion = new Version(spversion);
                        IsLegacySharepointClientInstalled = true;
                        MsiLegacySharepointClientId = spproductId;
                    }
                    if (ModulesVersion.GetProductInfo("{05160000-115B-0000-1000-0000000FF1CE}", out string spoversion, out string spopath, out string spoproductId))
                    {
                        var SharepointClientVersion = new Version(spoversion);
                        // A lower-bound check here, unlike the exact match the module scan makes
                        // against the same constant; at or above it sets
                        // IsSharepointOnlineInstalled.
                        if (SharepointClientVersion.CompareTo(minSharepointOnlineVersion) >= 0)
                        {
                            IsSharepointOnlineInstalled = true;
                        }
                        else
                        {
                            IsLegacySharepointOnlineInstalled = true;
                            IsLegacySharepointOnlineMsiInstalled = true;
                        }
                        MsiLegacySharepointOnlineId = spoproductId;
                    }
                }
                catch (Exception e)
                {
                    // Logged and swallowed. The continuation in CheckInstalledComponentsInit still
                    // clears busy and notifies, so the page shows whatever was detected before the
                    // failure.
                    Registrator.GetLog().Trace(e, "CheckInstalledComponents");


                }
                finally
                {
                    PowerShellInstance.Dispose();
                }
            }
        }
    }
}
