/*
 * Runs the suspend, undo-suspend and view-report context-menu commands for a single user or group
 * object in the ADUC host. The constructor fills a map from command ids to menu items whose
 * OnClick delegates are this instance's handlers; CalculateVisibility sets each item's Visible
 * flag from the object class, the selection count and the suspend state, and GetCommand returns an
 * item by its numeric id. The interactive handlers show a WPF dialog and copy the chosen report
 * settings into the shared context configuration. They then either store a delayed-operation flag
 * or run a PoliciesExecutor, write the resulting report to an AD attribute and to files, and offer
 * to open it. OnSuspendOperation and OnUndoSuspendOperation run the same execution from given
 * configs, without dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Principal;
using System.Windows.Forms;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Windows.Interop;
using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Core;
using Cyverex.SuspendTool.Extension.UI.Dialogs;
using Cyverex.SuspendTool.Extension.Misc;
using Cyverex.SuspendTool.Extension.Policies;
using Cyverex.CommonUI;

namespace Cyverex.SuspendTool.Extension
{
    //MenuManager handles the calculation of the visibility of the context menu
    class MenuManager
    {
        /// <summary>
        /// Holds one MenuItemData per command id. It is filled once in the constructor and never
        /// changed. GetMenuItems and GetCommand hand out these same item objects, so every
        /// CalculateVisibility call overwrites Visible flags that callers already hold.
        /// </summary>
        private Dictionary<MenuCommandsID, MenuItemData> _mapCommands;

        /// <summary>
        /// Returns the policy configs to run now, or null when nothing should run now: the dialog
        /// was cancelled, or the suspend was scheduled for a date. Scheduling is stored as flags on
        /// the object through SuspendStatusManger before returning. OnSuspendClicked treats null as
        /// "stop".
        /// </summary>
        private PolicyConfig[] ShowUserUI( ExtensionContext context )
        {
            // Runs before the dialog is built. It catches and logs its own exceptions, so a failed
            // check never prevents the dialog from opening.
            CheckForNewVersion();

            ADOperationsMgr adMgr = new ADOperationsMgr( context.GetConnectionManager() );
            UserSuspendDlg dlg = new UserSuspendDlg();
            Process current = Process.GetCurrentProcess();
            // Sets the Win32 owner of the WPF dialog to the main window of the host process, so
            // the dialog is modal to and stays above the host window.
            WindowInteropHelper helper = new WindowInteropHelper( dlg );
            helper.Owner = current.MainWindowHandle;

            // Seeded from context.Configuration so the dialog opens with the last saved report
            // choices. Hwnd is the dialog object itself, not a raw handle.
            UserSuspendDialogViewModel vmViewModel= new UserSuspendDialogViewModel()
            {
                Context                 = context,
                Hwnd                    = dlg,
                ADMgr                   = adMgr,
                SaveReportsData         = context.Configuration.SaveReportsData,
                SaveReports             = context.Configuration.SaveReports,
                SaveReportToAd          = context.Configuration.SaveReportToAd,                
                ReportsFolder           = context.Configuration.ReportsFolder,
                ReportsDataFolder       = context.Configuration.ReportsDataFolder                
            };

            dlg.DataContext     = vmViewModel;
            // Called only after every property above is set, so it works on a view model that
            // already has its context, AD manager and report settings.
            vmViewModel.InitFromPolicyConfigs();

            //Show User UI
            var bDlgShowRes = dlg.ShowDialog();
            // ShowDialog returns bool?; only an explicit false counts as cancel here, so a null
            // result continues as if OK.
            if( bDlgShowRes == false )
            {
                return null;
            }

            // Writes the edited report settings back into the shared configuration object. In this
            // class they are persisted only by OnSuspendClicked after a run that did not fail; on
            // the scheduled path they stay in memory only.
            context.Configuration.SaveReportsData   = vmViewModel.SaveReportsData;
            context.Configuration.SaveReports       = vmViewModel.SaveReports;
            context.Configuration.SaveReportToAd    = vmViewModel.SaveReportToAd;
            context.Configuration.ReportsFolder     = vmViewModel.ReportsFolder;
            context.Configuration.ReportsDataFolder = vmViewModel.ReportsDataFolder;

            // The second argument is false on every interactive path; the non-interactive methods
            // pass context.IsSilentMode instead.
            SuspendStatusManger sm = new SuspendStatusManger(context.GetConnectionManager(), false);
            // The undo date is either the chosen fixed date or now plus N days, then passed
            // through AdjustLocalDateTimeFix. For example, UndoSuspendAfterXDays = 7 chosen at
            // 10:00 gives 10:00 seven days later. Throughout this class the last argument is false
            // for the undo schedule and true for the suspend schedule.
            if (vmViewModel.ScheduleUndo == true)
            {
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), (vmViewModel.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate ? vmViewModel.UndoSuspendAtDate : DateTime.Now.AddDays(vmViewModel.UndoSuspendAfterXDays)).AdjustLocalDateTimeFix(), false);
                // The undo-only message appears only for an immediate suspend. When the suspend is
                // also scheduled, the combined message further down covers both.
                if (bRes == true && vmViewModel.SuspendOptions == SuspendOptionsEnum.Immediately)
                {
                    MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                // Choosing no scheduled undo clears any undo flag left on the object by an earlier
                // run.
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), false);
            }

            // A scheduled suspend stores its flag and returns null, so nothing runs now; an undo
            // flag set just above is kept.
            if (vmViewModel.SuspendOptions == SuspendOptionsEnum.SuspendAtDate)
            {
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), vmViewModel.SuspendAtDate.AdjustLocalDateTimeFix(), true);
                if (bRes == true)
                {
                    MessageBox.Show(vmViewModel.ScheduleUndo == true ? Cyverex.SuspendTool.Extension.Resources.SuspendAndUndoSuspendOperationWasScheduled : Cyverex.SuspendTool.Extension.Resources.SuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Returns null whether or not the flag was stored; only the message depends on
                // bRes.
                return null;
            }

            // Reached only for an immediate suspend. The configs chosen in the dialog go back to
            // the caller to run.
            return vmViewModel.GetPolicyConfigs();
        }

        /// <summary>
        /// Reads the file version of the executing assembly, fetches product records from a fixed
        /// update address and compares them with it. The comparison is skipped when
        /// InitVersionChecking returns false or no records come back. Any exception is logged as a
        /// trace and swallowed.
        /// </summary>
        private void CheckForNewVersion()
        {
            try
            {
                string productName = "Cyverex Suspend";
                string siteUrl = "http://127.0.0.1/update.xml";

                if ( NewVersionChecker.InitVersionChecking(productName) == false )
                {
                    return;
                }

                var thisAssemblyInfo = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location );
                var versionRecords = NewVersionChecker.GetProductInfos(siteUrl);
                // An empty record list skips the comparison entirely.
                if( versionRecords.Count > 0 )
                {
                    NewVersionChecker.CheckForNewVersion( productName, thisAssemblyInfo, versionRecords );
                }
            }
            catch( Exception ex )
            {
                ADUCMenuExtension.GetLogger().TraceException("Failed to check new version on site.", ex);
            }
        }
        
        /// <summary>
        /// Same flow and return contract as ShowUserUI, using the group dialog and its view model.
        /// A change to the scheduling rules in one should be mirrored in the other.
        /// </summary>
        private PolicyConfig[] ShowGroupUI( ExtensionContext context )
        {
            CheckForNewVersion();

            ADOperationsMgr adMgr       = new ADOperationsMgr( context.GetConnectionManager() );

            GroupSuspendDlg dlg                 = new GroupSuspendDlg();
            Process current                     = Process.GetCurrentProcess();
            WindowInteropHelper helper          = new WindowInteropHelper( dlg );
            helper.Owner                        = current.MainWindowHandle;

            // Seeded from the same suspend report settings as the user dialog, so both dialogs
            // share and overwrite one set of values.
            GroupSuspendDialogViewModel vmViewModel = new GroupSuspendDialogViewModel()
            {
                Context             = context,
                Hwnd                = dlg,
                ADMgr               = adMgr,
                SaveReportsData     = context.Configuration.SaveReportsData,
                SaveReports         = context.Configuration.SaveReports,
                SaveReportToAd      = context.Configuration.SaveReportToAd,                
                ReportsFolder       = context.Configuration.ReportsFolder,
                ReportsDataFolder   = context.Configuration.ReportsDataFolder                
            };

            dlg.DataContext = vmViewModel;            
            vmViewModel.InitFromPolicyConfigs();

            //Show Group UI
            var dlgShowRes = dlg.ShowDialog();
            // Only an explicit false cancels; a null dialog result proceeds.
            if( dlgShowRes == false )
            {
                return null;
            }

            context.Configuration.SaveReportsData   = vmViewModel.SaveReportsData;            
            context.Configuration.SaveReports       = vmViewModel.SaveReports;
            context.Configuration.SaveReportToAd    = vmViewModel.SaveReportToAd;
            context.Configuration.ReportsFolder     = vmViewModel.ReportsFolder;
            context.Configuration.ReportsDataFolder = vmViewModel.ReportsDataFolder;

            SuspendStatusManger sm = new SuspendStatusManger(context.GetConnectionManager(), false);
            // Same date rule as the user path: a fixed date or now plus UndoSuspendAfterXDays,
            // with false marking the undo flag.
            if (vmViewModel.ScheduleUndo == true)
            {
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), (vmViewModel.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate ? vmViewModel.UndoSuspendAtDate : DateTime.Now.AddDays(vmViewModel.UndoSuspendAfterXDays)).AdjustLocalDateTimeFix(), false);
                if (bRes == true && vmViewModel.SuspendOptions == SuspendOptionsEnum.Immediately)
                {
                    MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                // Clears any earlier undo schedule when none is chosen this time.
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), false);
            }

            // A suspend scheduled for a date returns null after storing its flag, so
            // OnSuspendClicked runs nothing now.
            if (vmViewModel.SuspendOptions == SuspendOptionsEnum.SuspendAtDate)
            {
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), vmViewModel.SuspendAtDate.AdjustLocalDateTimeFix(), true);
                if (bRes == true)
                {
                    MessageBox.Show(vmViewModel.ScheduleUndo == true ? Cyverex.SuspendTool.Extension.Resources.SuspendAndUndoSuspendOperationWasScheduled : Cyverex.SuspendTool.Extension.Resources.SuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return null;
            }

            return vmViewModel.GetPolicyConfigs();
        }        
        
        /// <summary>
        /// Shows the user undo dialog and copies the undo report settings back, which are kept
        /// separately from the suspend report settings. Returns null on cancel or when the undo is
        /// scheduled rather than immediate; otherwise returns the chosen configs.
        /// </summary>
        private PolicyConfig[] ShowUndoUserUI( ExtensionContext context )
        {
            CheckForNewVersion();

            UserUndoSuspendDlg dlg                 = new UserUndoSuspendDlg();
            Process current                     = Process.GetCurrentProcess();
            WindowInteropHelper helper          = new WindowInteropHelper( dlg );
            helper.Owner                        = current.MainWindowHandle;

            UserUndoSuspendDialogViewModel vmViewModel = new UserUndoSuspendDialogViewModel()
            {
                AboutText                   = "About text will be displayed here.",
                Context                     = context,
                Hwnd                        = dlg,
                SaveUndoReportsData         = context.Configuration.SaveUndoReportsData,
                SaveUndoReports             = context.Configuration.SaveUndoReports,
                SaveUndoReportToAd          = context.Configuration.SaveUndoReportToAd,                
                UndoReportsFolder           = context.Configuration.UndoReportsFolder,
                UndoReportsDataFolder       = context.Configuration.UndoReportsDataFolder                
            };

            dlg.DataContext             = vmViewModel;
            vmViewModel.InitFromPolicyConfigs();

            //Show User UI
            var dlgShowRes = dlg.ShowDialog();
            // Cancel leaves the configuration untouched, because the copy-back below has not run
            // yet.
            if( dlgShowRes == false )
            {
                return null;
            }

            context.Configuration.SaveUndoReportsData   = vmViewModel.SaveUndoReportsData;
            context.Configuration.SaveUndoReports       = vmViewModel.SaveUndoReports;
            context.Configuration.SaveUndoReportToAd    = vmViewModel.SaveUndoReportToAd;
            context.Configuration.UndoReportsFolder     = vmViewModel.UndoReportsFolder;
            context.Configuration.UndoReportsDataFolder = vmViewModel.UndoReportsDataFolder;

            // Undo suspend operation is scheduled. No need to undo anything now.
            if (vmViewModel.UndoSuspendOptions != UndoSuspendOptionsEnum.Immediately)
            {
                // Any option other than Immediately counts as scheduled. The date is computed as
                // in the suspend dialogs, and only the undo flag is written; the suspend flag is
                // not touched.
                SuspendStatusManger sm = new SuspendStatusManger(context.GetConnectionManager(), false);
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), (vmViewModel.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate ? vmViewModel.UndoSuspendAtDate : DateTime.Now.AddDays(vmViewModel.UndoSuspendAfterXDays)).AdjustLocalDateTimeFix(), false);
                if (bRes == true)
                {
                    MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Returns null whether or not the flag was stored, so nothing is undone now; only
                // the message depends on bRes.
                return null;
            }

            return vmViewModel.GetPolicyConfigs();
        }

        /// <summary>
        /// Mirrors ShowUndoUserUI for groups, with the same null contract and the same undo date
        /// rule.
        /// </summary>
        private PolicyConfig[] ShowUndoGroupUI( ExtensionContext context )
        {
            CheckForNewVersion();

            GroupUndoSuspendDlg dlg             = new GroupUndoSuspendDlg();
            Process current                     = Process.GetCurrentProcess();
            WindowInteropHelper helper          = new WindowInteropHelper( dlg );
            helper.Owner                        = current.MainWindowHandle;

            GroupUndoSuspendDialogViewModel vmViewModel = new GroupUndoSuspendDialogViewModel()
            {
                Context                 = context,
                Hwnd                    = dlg,
                SaveUndoReportsData     = context.Configuration.SaveUndoReportsData,
                SaveUndoReports         = context.Configuration.SaveUndoReports,
                SaveUndoReportToAd      = context.Configuration.SaveUndoReportToAd,                
                UndoReportsFolder       = context.Configuration.UndoReportsFolder,
                UndoReportsDataFolder   = context.Configuration.UndoReportsDataFolder                
            };

            dlg.DataContext = vmViewModel;
            vmViewModel.InitFromPolicyConfigs();

            //Show Group UI
            var dlgShowRes = dlg.ShowDialog();
            // Only an explicit false cancels; a null result continues.
            if( dlgShowRes == false )
            {
                return null;
            }

            context.Configuration.SaveUndoReportsData   = vmViewModel.SaveUndoReportsData;
            context.Configuration.SaveUndoReports       = vmViewModel.SaveUndoReports;
            context.Configuration.SaveUndoReportToAd    = vmViewModel.SaveUndoReportToAd;
            context.Configuration.UndoReportsFolder     = vmViewModel.UndoReportsFolder;
            context.Configuration.UndoReportsDataFolder = vmViewModel.UndoReportsDataFolder;

            // Undo suspend operation is scheduled. No need to undo anything now.
            if (vmViewModel.UndoSuspendOptions != UndoSuspendOptionsEnum.Immediately)
            {
                SuspendStatusManger sm = new SuspendStatusManger(context.GetConnectionManager(), false);
                // Writes only the undo flag, with the date taken either from UndoSuspendAtDate or
                // from now plus UndoSuspendAfterXDays.
                var bRes = sm.SetDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), (vmViewModel.UndoSuspendOptions == UndoSuspendOptionsEnum.UndoSuspendAtDate ? vmViewModel.UndoSuspendAtDate : DateTime.Now.AddDays(vmViewModel.UndoSuspendAfterXDays)).AdjustLocalDateTimeFix(), false);
                if (bRes == true)
                {
                    MessageBox.Show(Cyverex.SuspendTool.Extension.Resources.UndoSuspendOperationWasScheduled, Cyverex.SuspendTool.Extension.Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return null;
            }

            return vmViewModel.GetPolicyConfigs();
        }        

        /// <summary>
        /// Reads the suspend report XML stored on the object and renders it with
        /// ReportGenerator.ShowReport. When the stored value is empty or whitespace, it asks
        /// whether to open a saved HTML report from disk and launches iexplore.exe with the chosen
        /// file. Any exception shows the CantGenerateReport message and is logged.
        /// </summary>
        public void OnViewSuspensionReporClicked( ExtensionContext context )
        {
            ADUCMenuExtension.GetLogger().Info("OnViewSuspensionRepor Menu item selected");
            try
            {
                SuspendStatusManger sm          = new SuspendStatusManger(context.GetConnectionManager(), false);
                var report                     = sm.ReadReport(context.GetObjectPath(), SuspendStatusManger.SuspendReportId);
                if (String.IsNullOrWhiteSpace(report) ==true)
                {
                    DialogResult bRes       = MessageBox.Show(Resources.ThereIsNoSuspendReportDataInAD, 
                                                              Resources.SuspendToolMessageBoxTitle, 
                                                              MessageBoxButtons.YesNo, 
                                                              MessageBoxIcon.Question);

                    // Answering No, or cancelling the file dialog, ends the method without showing
                    // anything.
                    if( bRes == DialogResult.Yes )
                    {
                        Microsoft.Win32.OpenFileDialog openFileDialog   = new Microsoft.Win32.OpenFileDialog();
                        openFileDialog.DefaultExt       = ".html";
                        openFileDialog.Filter           = Resources.ReportFormat_Save_HTML_Report;
                        openFileDialog.CheckFileExists  = true;
                        openFileDialog.CheckPathExists  = true;
                         
                        bool? bRes2 = openFileDialog.ShowDialog();
                        if( bRes2 == true )
                        {
                            // The file is handed to an external iexplore.exe process as its
                            // argument; this method does not read the file.
                            Process.Start("iexplore.exe", openFileDialog.FileName);                            
                        }
                    }                    

                    return;
                }

                ReportGenerator.ShowReport(report);
            }
            catch ( Exception ex )
            {
                MessageBox.Show(Resources.CantGenerateReport, Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                ADUCMenuExtension.GetLogger().ErrorException( "OnViewSuspensionReporClicked |", ex);
            }
        }

        /// <summary>
        /// Shows the undo dialog, checks that the object is suspended, and loads the suspend report
        /// the undo is based on. It checks that the report belongs to this object, then runs the
        /// undo and saves or shows the resulting report. All exceptions are logged without a
        /// message box, except the failures that are reported explicitly along the way.
        /// </summary>
        public void OnUndoSuspendClicked( ExtensionContext context )
        {
            ADUCMenuExtension.GetLogger().Info("OnUndoSuspend Menu item selected");

            string objectClass = context.GetObjecClass();
            // CompareOrdinal is exact and case-sensitive, so only the lowercase class names "user"
            // and "group" pass; any other class is logged and ignored.
            if (String.CompareOrdinal(objectClass, "user") != 0 && String.CompareOrdinal(objectClass, "group") != 0)
            {
                ADUCMenuExtension.GetLogger().Trace("OnUndoSuspend unsupported object class");
                return;
            }

            try
            {
                // Null means cancelled or scheduled, and both stop here.
                PolicyConfig[] configs = String.CompareOrdinal(objectClass, "user") == 0 ? ShowUndoUserUI(context) : ShowUndoGroupUI(context);
                if (configs == null)
                {
                    return;
                }

                SuspendStatusManger sm              = new SuspendStatusManger(context.GetConnectionManager(), false);

                bool isSuspended                    = false;
                string initiator                    = "";
                string suspensionId                 = "";
                // The return value decides whether the object counts as suspended. The isSuspended
                // out value is used separately below to decide whether the report stored in AD can
                // be used. The delayed undo flag is removed before the check, so a pending
                // scheduled undo is dropped even when the object turns out not to be suspended.
                var bIsSuspended = sm.IsObjectSuspended(context.GetObjectPath(), out isSuspended, out suspensionId, out initiator);
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), false);
                if ( bIsSuspended == false )
                {
                    ADUCMenuExtension.GetLogger().Trace("Object already undo suspended.");

                    MessageBox.Show(Resources.ObjectAlreadyUndoSuspended, Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning );
                    return;
                }

                // The undo needs the report written when the object was suspended. It comes from
                // the AD attribute when isSuspended is true and the stored text is non-blank;
                // otherwise the user may pick a saved XML file.
                ObjectOperationsReport undoSuspendReport = null;
                try
                {
                    var savedReport = sm.ReadReport( context.GetObjectPath(), SuspendStatusManger.SuspendReportId );
                    if( isSuspended == false || String.IsNullOrWhiteSpace(savedReport) == true )
                    {
                        DialogResult bRes           = MessageBox.Show(Resources.ThereIsNoSuspendReportDataInAD, 
                                                              Resources.SuspendToolMessageBoxTitle, 
                                                              MessageBoxButtons.YesNo, 
                                                              MessageBoxIcon.Question);
                        if( bRes == DialogResult.Yes )
                        {
                            Microsoft.Win32.OpenFileDialog openFileDialog   = new Microsoft.Win32.OpenFileDialog();
                            openFileDialog.DefaultExt       = ".xml";
                            openFileDialog.Filter           = Resources.ReportFormat_Save_XML_Report;
                            openFileDialog.CheckFileExists  = true;
                            openFileDialog.CheckPathExists  = true;
                         
                            bool? bRes2 = openFileDialog.ShowDialog();
                            if( bRes2 == true )
                            {
                                // A missing file leaves undoSuspendReport null, which ends the
                                // method through the catch below.
                                if( File.Exists( openFileDialog.FileName ) == true )
                                {
                                    using( StreamReader sr = new StreamReader(openFileDialog.FileName) )
                                    {
                                        var reportContent   = sr.ReadToEnd();
                                        sr.Close();

                                        undoSuspendReport   = ObjectOperationsReport.FromXml(reportContent);
                                    }
                                }
                            }
                        }                    
                    }
                    else
                    {
                        undoSuspendReport                       = ObjectOperationsReport.FromXml( savedReport );
                    }

                    // Declining the prompt, cancelling the file dialog or getting no parse result
                    // all end up here. The throw sends them, together with any parse error, to the
                    // catch that returns without a message.
                    if( undoSuspendReport == null )
                    {
                        throw new Exception();
                    }
                }
                catch(Exception)
                {                    
                    return;
                }

                /// Validate saved undo suspend data
                if (undoSuspendReport.Operations.Count > 0)
                {
                    // Compares the object id recorded in the first operation with the Guid of the
                    // live directory entry. This stops a report that was recorded for another
                    // object, for example one loaded from a file, from being applied. A report
                    // with no operations skips the check.
                    using (DirectoryEntry deTarget = context.GetConnectionManager().CreateDirectoryEntry(context.GetObjectPath(), true))
                    {
                        if (undoSuspendReport.Operations[0].OpeartionData.ObjectId != deTarget.Guid)
                        {
                            MessageBox.Show(String.Format(Resources.InvalidUndoSuspendData, deTarget.Name), Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            return;
                        }
                    }
                }

                var policiesForRun  = configs;                
                // Starts from the current Windows account name, or an empty string when there is
                // no identity. A non-blank initiator returned by IsObjectSuspended replaces it.
                var sInitiator      = (WindowsIdentity.GetCurrent() == null) ? String.Empty : WindowsIdentity.GetCurrent().Name;
                if( String.IsNullOrWhiteSpace(initiator) == false )
                {
                    sInitiator      = initiator;
                }

                ADUCMenuExtension.GetLogger().Trace("Initiator:{0}", sInitiator);

                // create executor
                ADUCMenuExtension.GetLogger().Trace("Create PoliciesExecutor");
                PoliciesExecutor executor = new PoliciesExecutor(context, policiesForRun.ToList(), sInitiator);
                
                ObjectOperationsReport operationsReport;

                // invoke sync execution
                ADUCMenuExtension.GetLogger().Trace("Run UndoSuspend>>>");
                // Runs synchronously with the parsed report as input and fills operationsReport
                // with what it did.
                ExecutionResult execResult = executor.UndoSuspend(undoSuspendReport, out operationsReport);
                ADUCMenuExtension.GetLogger().Trace("Finish UndoSuspend<<<");

                ADUCMenuExtension.GetLogger().Trace("Status:{0}", execResult.ToString());

                // Configs are stored and the configuration saved only when the run did not fail,
                // which also persists the report settings copied back from the dialog. The second
                // argument is true for users and false for groups.
                if( execResult != ExecutionResult.Failed )
                {
                    // update configurations
                    ADUCMenuExtension.GetLogger().Trace("Update configurations");
                    foreach( var cfg in policiesForRun )
                    {
                        context.Configuration.UpdateSetPolicyConfig( cfg, String.CompareOrdinal(objectClass, "user") == 0 );
                    }

                    ConfigManager.SaveConfiguration( context.Configuration );
                }              

                string sReportPath      = String.Empty;                
                string xml              = String.Empty;
                // Timestamp plus the object short name with invalid file-name characters removed.
                // The time uses dots because colons are not allowed in Windows file names; a short
                // name such as x:y becomes xy. It is computed outside the report try, so a failure
                // here goes to the outer catch.
                var sDatePart           = String.Format("{0} {1}", DateTimeOffset.Now.ToString("yyyy-MM-dd HH.mm.ss"), CleanFileName(operationsReport.ObjectShortName));

                // making report
                try
                {
                    // One XML string is reused for the AD attribute, the data file, the HTML
                    // report and the final prompt.
                    xml = operationsReport.ToXML();
                    ADUCMenuExtension.GetLogger().Trace("Report Xml:{0}\n", xml);                    

                    // save report to AD attribute
                    if (context.Configuration.SaveUndoReportToAd)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to AD attribute");
                        var sReport         = xml;                        
                        // Stored under UndoSuspendReportId on the executor's ADs path, not under
                        // the suspend report id that was read earlier.
                        sm.WriteReport(executor.ExecContext.ObjectAdsPath, SuspendStatusManger.UndoSuspendReportId, sReport);
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report to AD attribute");
                    }                    

                    // save report data to path
                    try
                    {
                        if (context.Configuration.SaveUndoReportsData)
                        {
                            ADUCMenuExtension.GetLogger().Trace("Write report data to folder: {0}", context.Configuration.UndoReportsDataFolder ?? String.Empty);                        
                            if (String.IsNullOrWhiteSpace(context.Configuration.UndoReportsDataFolder) == false)
                            {
                                // Create folder if it doesnt exist
                                if (File.Exists(context.Configuration.UndoReportsDataFolder) == false)
                                {
                                    Directory.CreateDirectory(context.Configuration.UndoReportsDataFolder);
                                }

                                // Builds the folder, a backslash, "Undo Suspend Data", the date
                                // part and .xml. StreamWriter with append false overwrites a file
                                // with the same name.
                                string fullFileName = String.Format("{0}\\Undo Suspend Data {1}.xml", context.Configuration.UndoReportsDataFolder, sDatePart);

                                ADUCMenuExtension.GetLogger().Trace( "Filename: {0}", fullFileName );
                                using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                                {
                                    file.Write(xml);
                                    file.Close();
                                }
                                ADUCMenuExtension.GetLogger().Trace("Save Filename: {0} - Success", fullFileName);
                            }
                        }
                        else
                        {
                            ADUCMenuExtension.GetLogger().Trace("Skip - Write report data to folder");
                        }
                    }
                    catch( Exception ex )
                    {
                        ADUCMenuExtension.GetLogger().ErrorException( "Write report data to folder |", ex);
                    }                    

                    // save report to path. Save as HTML
                    if (context.Configuration.SaveUndoReports)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to folder: {0}", context.Configuration.UndoReportsFolder ?? String.Empty);                        
                        if (String.IsNullOrWhiteSpace(context.Configuration.UndoReportsFolder) == false)
                        {
                            // Create folder if it doesnt exist
                            if (File.Exists(context.Configuration.UndoReportsFolder) == false)
                            {
                                Directory.CreateDirectory(context.Configuration.UndoReportsFolder);
                            }

                            ReportGenerator rptgen  = new ReportGenerator();
                            // The HTML is rendered from the same XML. sReportPath is set only
                            // after the file is written, so the prompt below knows whether a file
                            // exists to open.
                            string sHtmlReport      = rptgen.GenerateReport(xml);

                            string fullFileName     = String.Format("{0}\\Undo Suspend Report {1}.html", context.Configuration.UndoReportsFolder, sDatePart);

                            ADUCMenuExtension.GetLogger().Trace( "Report html file: {0}", fullFileName );
                            using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                            {
                                file.Write(sHtmlReport);
                                file.Close();
                            }
                            sReportPath         = fullFileName;
                            ADUCMenuExtension.GetLogger().Trace("Save report Filename: {0} - Success", fullFileName);
                        }
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Save report to folder");
                    }                    
                }
                catch( Exception ex )
                {
                    ADUCMenuExtension.GetLogger().ErrorException( "Can't generate report", ex);
                }                
                

                // The resource format gets the short name as {0} and the localized User or Group
                // word as {1}. Only Success uses the success text and a question icon; every other
                // result uses the with-error text and a warning icon.
                string sAboutText       = String.Format(execResult == ExecutionResult.Success ? Resources.SuccessUndoSuspendQuestion : Resources.WithErrorUndoSuspendQuestion,
                                                        operationsReport.ObjectShortName, String.CompareOrdinal(objectClass, "user") == 0 ? Resources.User : Resources.Group);

                var msgRes              = MessageBox.Show(sAboutText, Resources.SuspendToolMessageBoxTitle, 
                                                MessageBoxButtons.YesNo, execResult == ExecutionResult.Success ? MessageBoxIcon.Question : MessageBoxIcon.Warning);

                // Yes opens the saved HTML file when one was written, otherwise renders the XML
                // directly. When both are empty, nothing is shown.
                if( msgRes == DialogResult.Yes )
                {
                    if( String.IsNullOrWhiteSpace( sReportPath ) == false )
                    {
                        ADUCMenuExtension.GetLogger().Trace("Run IE");
                        Process.Start("iexplore.exe", sReportPath);
                    }
                    else if( String.IsNullOrWhiteSpace(xml) == false )
                    {
                        // show report in internet explorer
                        ReportGenerator.ShowReport( xml );
                    }                    
                }

                // Runs after the prompt whatever the execution result, so the host view reflects
                // any changes made.
                context.RefreshADUC();
            }
            catch ( Exception ex )
            {
                // Logged only; the user sees no message for errors that reach this catch.
                ADUCMenuExtension.GetLogger().ErrorException( "Suspend UI |", ex );
            }
        }

        /// <summary>
        /// Interactive suspend: follows the same steps as OnUndoSuspendClicked with the checks
        /// reversed. It stops when the object is already suspended, needs no saved report, and
        /// clears the delayed suspend flag instead of the undo flag.
        /// </summary>
        public void OnSuspendClicked( ExtensionContext context )
        {
            ADUCMenuExtension.GetLogger().Info("OnSuspend Menu item selected");

            string objectClass = context.GetObjecClass();
            if (String.CompareOrdinal(objectClass, "user") != 0 && String.CompareOrdinal(objectClass, "group") != 0)
            {
                ADUCMenuExtension.GetLogger().Trace("OnSuspend unsupported object class");
                return;
            }

            try
            {
                // Null comes back for a cancelled dialog or a suspend scheduled for later, and
                // both end the handler.
                PolicyConfig[] configs = String.CompareOrdinal(objectClass, "user") == 0 ? ShowUserUI(context) : ShowGroupUI(context);
                if (configs == null)
                {
                    return;
                }

                SuspendStatusManger sm              = new SuspendStatusManger(context.GetConnectionManager(), false);

                bool isSuspended                    = false;
                string initiator                    = "";
                string suspensionId                 = "";
                var bIsSuspended = sm.IsObjectSuspended(context.GetObjectPath(), out isSuspended, out suspensionId, out initiator);
                // Removes any pending scheduled suspend before the check. This happens even when
                // the object turns out to be suspended already and the method stops.
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), true);
                // Here a true result means the object is already suspended, so the user is warned
                // and nothing runs.
                if ( bIsSuspended == true )
                {
                    ADUCMenuExtension.GetLogger().Trace("Object already suspended.");

                    MessageBox.Show(Resources.ObjectAlreadySuspended, Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning );
                    return;
                }

                var policiesForRun  = configs;                                
                var sInitiator      = (WindowsIdentity.GetCurrent() == null) ? String.Empty : WindowsIdentity.GetCurrent().Name;
                if( String.IsNullOrWhiteSpace(initiator) == false )
                {
                    sInitiator      = initiator;
                }

                ADUCMenuExtension.GetLogger().Trace("Initiator:{0}", sInitiator);

                // create executor
                ADUCMenuExtension.GetLogger().Trace("Create PoliciesExecutor");

                PoliciesExecutor executor = new PoliciesExecutor(context, policiesForRun.ToList(), sInitiator);
                
                ObjectOperationsReport operationsReport;

                // invoke sync execution
                ADUCMenuExtension.GetLogger().Trace("Run Suspend>>>");
                // Runs synchronously and fills operationsReport, whose XML later becomes the undo
                // input.
                ExecutionResult execResult = executor.Suspend( out operationsReport );
                ADUCMenuExtension.GetLogger().Trace("Finish Suspend<<<");

                ADUCMenuExtension.GetLogger().Trace("Status:{0}", execResult.ToString());

                // Policy configs and the report settings from the dialog are saved only when the
                // run did not fail.
                if( execResult != ExecutionResult.Failed )
                {
                    // update configurations
                    ADUCMenuExtension.GetLogger().Trace("Update configurations");
                    foreach( var cfg in policiesForRun )
                    {
                        context.Configuration.UpdateSetPolicyConfig( cfg, String.CompareOrdinal(objectClass, "user") == 0 );
                    }
                    ConfigManager.SaveConfiguration( context.Configuration );
                }              

                // making report
                string sReportPath          = String.Empty;
                string xml                  = String.Empty;
                try
                {
                    xml = operationsReport.ToXML();

                    ADUCMenuExtension.GetLogger().Trace("Report Xml:{0}\n", xml);

                    // save report to AD attribute
                    if (context.Configuration.SaveReportToAd)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to AD attribute");
                        var sReport         = xml;
                                              
                        // Written under SuspendReportId, the id that OnUndoSuspendClicked and
                        // OnViewSuspensionReporClicked read back.
                        sm.WriteReport(executor.ExecContext.ObjectAdsPath, SuspendStatusManger.SuspendReportId, sReport);
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report to AD attribute");
                    }                    

                    // filename part 
                    string sDatePart        = String.Format("{0} {1}", DateTimeOffset.Now.ToString("yyyy-MM-dd HH.mm.ss"), CleanFileName(operationsReport.ObjectShortName));

                    // save report data to path
                    if (context.Configuration.SaveReportsData)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report data to folder: {0}", context.Configuration.ReportsDataFolder ?? String.Empty);                        
                        if (String.IsNullOrWhiteSpace(context.Configuration.ReportsDataFolder) == false)
                        {
                            // Create folder if it doesnt exist
                            if (File.Exists(context.Configuration.ReportsDataFolder) == false)
                            {
                                Directory.CreateDirectory(context.Configuration.ReportsDataFolder);                               
                            }

                            string fullFileName = String.Format("{0}\\Suspend Data {1}.xml", context.Configuration.ReportsDataFolder, sDatePart);

                            ADUCMenuExtension.GetLogger().Trace( "Filename: {0}", fullFileName );
                            using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                            {
                                file.Write(xml);
                                file.Close();
                            }
                            ADUCMenuExtension.GetLogger().Trace( "Save Filename: {0} - Success", fullFileName);
                        }
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report data to folder");
                    }

                    // The HTML write has its own try. If it fails, the error is logged,
                    // sReportPath stays empty, and the prompt falls back to ShowReport on the XML.
                    try
                    {
                        // save report to path. Save as HTML
                        if (context.Configuration.SaveReports)
                        {
                            ADUCMenuExtension.GetLogger().Trace("Write report to folder: {0}", context.Configuration.ReportsFolder ?? String.Empty);                        
                            if (String.IsNullOrWhiteSpace(context.Configuration.ReportsFolder) == false)
                            {
                                // Create folder if it doesnt exist
                                if (File.Exists(context.Configuration.ReportsFolder) == false)
                                {
                                    Directory.CreateDirectory(context.Configuration.ReportsFolder);
                                }

                                ReportGenerator rptgen  = new ReportGenerator();
                                string sHtmlReport      = rptgen.GenerateReport(xml);

                                // Builds the folder, a backslash, "Suspend Report", the date part
                                // and .html; a file with the same name is overwritten.
                                string fullFileName     = String.Format("{0}\\Suspend Report {1}.html", context.Configuration.ReportsFolder, sDatePart);

                                ADUCMenuExtension.GetLogger().Trace( "Report html file: {0}", fullFileName );
                                using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                                {
                                    file.Write(sHtmlReport);
                                    file.Close();
                                }
                                sReportPath         = fullFileName;
                                ADUCMenuExtension.GetLogger().Trace( "Save report Filename: {0} - Success", fullFileName );
                            }
                        }
                        else
                        {
                            ADUCMenuExtension.GetLogger().Trace("Skip - Save report to folder");
                        }                        
                    }
                    catch( Exception ex )
                    {
                        ADUCMenuExtension.GetLogger().ErrorException( "Can't Save Report", ex);                        
                    }
                }
                catch( Exception ex )
                {
                    ADUCMenuExtension.GetLogger().ErrorException( "Can't generate report", ex);
                }                
                

                // Same format arguments as the undo prompt: short name first, then the localized
                // User or Group word.
                string sAboutText       = String.Format(execResult == ExecutionResult.Success ? Resources.SuccessSuspendQuestion : Resources.WithErrorSuspendQuestion,
                                          operationsReport.ObjectShortName, String.CompareOrdinal(objectClass, "user") == 0 ? Resources.User : Resources.Group);

                var msgRes              = MessageBox.Show(sAboutText, Resources.SuspendToolMessageBoxTitle, 
                                                MessageBoxButtons.YesNo, execResult == ExecutionResult.Success ? MessageBoxIcon.Question : MessageBoxIcon.Warning);

                if( msgRes == DialogResult.Yes )
                {
                    if( String.IsNullOrWhiteSpace( sReportPath ) == false )
                    {
                        ADUCMenuExtension.GetLogger().Trace("Run IE");
                        Process.Start("iexplore.exe", sReportPath);
                    }
                    else if( String.IsNullOrWhiteSpace(xml) == false )
                    {
                        // show report in internet explorer
                        ReportGenerator.ShowReport( xml );
                    }                    
                }

                // Refreshes the host view after the prompt, whatever the execution result.
                context.RefreshADUC();
            }
            catch ( Exception ex )
            {
                ADUCMenuExtension.GetLogger().ErrorException( "Suspend UI |", ex );
            }
        }

        /// <summary>
        /// Non-interactive suspend with configs supplied by the caller. An unsupported class and an
        /// already-suspended object both throw, and every exception inside the try is logged and
        /// rethrown. Null configs return quietly. It does not update or save configs, show a prompt
        /// or refresh the view.
        /// </summary>
        public void OnSuspendOperation( ExtensionContext context, PolicyConfig[] cfg  )
        {
            ADUCMenuExtension.GetLogger().Info("OnSuspend Menu item selected");

            string objectClass = context.GetObjecClass();
            if (String.CompareOrdinal(objectClass, "user") != 0 && String.CompareOrdinal(objectClass, "group") != 0)
            {
                ADUCMenuExtension.GetLogger().Trace("OnSuspend unsupported object class");
                // Thrown before the try, so this exception is not logged as a "Suspend UI" error.
                throw new Exception("OnSuspend unsupported object class");
            }

            try
            {
                PolicyConfig[] configs = cfg;
                if (configs == null)
                {
                    return;
                }

                // Passes context.IsSilentMode where the interactive handlers pass false.
                SuspendStatusManger sm      = new SuspendStatusManger(context.GetConnectionManager(), context.IsSilentMode);
                bool isSuspended            = false;
                string initiator            = "";
                string suspensionId         = "";

                var bIsSuspended = sm.IsObjectSuspended(context.GetObjectPath(), out isSuspended, out suspensionId, out initiator);
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), true);
                if ( bIsSuspended == true )
                {
                    ADUCMenuExtension.GetLogger().Trace("Object already suspended.");
                    // The resource text becomes the exception message, so the caller can show it.
                    throw new Exception(Resources.ObjectAlreadySuspended);
                }

                var policiesForRun  = configs;                                
                var sInitiator      = (WindowsIdentity.GetCurrent() == null) ? String.Empty : WindowsIdentity.GetCurrent().Name;
                if( String.IsNullOrWhiteSpace(initiator) == false )
                {
                    sInitiator      = initiator;
                }

                ADUCMenuExtension.GetLogger().Trace("Initiator:{0}", sInitiator);

                // create executor
                ADUCMenuExtension.GetLogger().Trace("Create PoliciesExecutor");

                PoliciesExecutor executor = new PoliciesExecutor(context, policiesForRun.ToList(), sInitiator);
                
                ObjectOperationsReport operationsReport;

                // invoke sync execution
                ADUCMenuExtension.GetLogger().Trace("Run Suspend>>>");
                // Same synchronous executor call as OnSuspendClicked, but the result is only
                // logged and drives nothing else here.
                ExecutionResult execResult = executor.Suspend( out operationsReport );
                ADUCMenuExtension.GetLogger().Trace("Finish Suspend<<<");

                ADUCMenuExtension.GetLogger().Trace("Status:{0}", execResult.ToString());              

                // making report
                string xml                  = String.Empty;
                try
                {
                    xml = operationsReport.ToXML();

                    ADUCMenuExtension.GetLogger().Trace("Report Xml:{0}\n", xml);

                    // save report to AD attribute
                    if (context.Configuration.SaveReportToAd)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to AD attribute");
                        var sReport         = xml;
                                              
                        // Stored under SuspendReportId so a later undo, interactive or not, can
                        // read it back.
                        sm.WriteReport(executor.ExecContext.ObjectAdsPath, SuspendStatusManger.SuspendReportId, sReport);
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report to AD attribute");
                    }                    

                    // filename part 
                    string sDatePart        = String.Format("{0} {1}", DateTimeOffset.Now.ToString("yyyy-MM-dd HH.mm.ss"), CleanFileName(operationsReport.ObjectShortName));

                    // save report data to path
                    if (context.Configuration.SaveReportsData)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report data to folder: {0}", context.Configuration.ReportsDataFolder ?? String.Empty);                        
                        if (String.IsNullOrWhiteSpace(context.Configuration.ReportsDataFolder) == false)
                        {
                            // Create folder if it doesnt exist
                            if (File.Exists(context.Configuration.ReportsDataFolder) == false)
                            {
                                Directory.CreateDirectory(context.Configuration.ReportsDataFolder);                               
                            }

                            // Same file naming as the interactive suspend: "Suspend Data", the
                            // date part and .xml in the data folder.
                            string fullFileName = String.Format("{0}\\Suspend Data {1}.xml", context.Configuration.ReportsDataFolder, sDatePart);

                            ADUCMenuExtension.GetLogger().Trace( "Filename: {0}", fullFileName );
                            using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                            {
                                file.Write(xml);
                                file.Close();
                            }
                            ADUCMenuExtension.GetLogger().Trace( "Save Filename: {0} - Success", fullFileName);
                        }
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report data to folder");
                    }

                    // An HTML write failure is logged as "Can't Save Report" and does not reach
                    // the rethrowing catch.
                    try
                    {
                        // save report to path. Save as HTML
                        if (context.Configuration.SaveReports)
                        {
                            ADUCMenuExtension.GetLogger().Trace("Write report to folder: {0}", context.Configuration.ReportsFolder ?? String.Empty);                        
                            if (String.IsNullOrWhiteSpace(context.Configuration.ReportsFolder) == false)
                            {
                                // Create folder if it doesnt exist
                                if (File.Exists(context.Configuration.ReportsFolder) == false)
                                {
                                    Directory.CreateDirectory(context.Configuration.ReportsFolder);
                                }

                                ReportGenerator rptgen  = new ReportGenerator();
                                string sHtmlReport      = rptgen.GenerateReport(xml);

                                string fullFileName     = String.Format("{0}\\Suspend Report {1}.html", context.Configuration.ReportsFolder, sDatePart);

                                ADUCMenuExtension.GetLogger().Trace( "Report html file: {0}", fullFileName );
                                using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                                {
                                    file.Write(sHtmlReport);
                                    file.Close();
                                }
                                ADUCMenuExtension.GetLogger().Trace( "Save report Filename: {0} - Success", fullFileName );
                            }
                        }
                        else
                        {
                            ADUCMenuExtension.GetLogger().Trace("Skip - Save report to folder");
                        }                        
                    }
                    catch( Exception ex )
                    {
                        ADUCMenuExtension.GetLogger().ErrorException( "Can't Save Report", ex);                        
                    }
                }
                catch( Exception ex )
                {
                    ADUCMenuExtension.GetLogger().ErrorException( "Can't generate report", ex);
                }                
            }
            catch ( Exception ex )
            {
                ADUCMenuExtension.GetLogger().ErrorException( "Suspend UI |", ex );
                // A bare throw rethrows the same exception with its stack trace, after it has been
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Non-interactive undo from caller-supplied configs. Only the unsupported-class error
        /// escapes. Exceptions inside the try, including the already-undone one, are caught by the
        /// outer catch and only logged. A missing or unparsable stored report returns quietly.
        /// Configs are not updated and nothing is shown, except the message box on an object id
        /// mismatch.
        /// </summary>
        public void OnUndoSuspendOperation( ExtensionContext context, PolicyConfig[] runConfig )
        {
            ADUCMenuExtension.GetLogger().Info("OnUndoSuspendOperation>>");

            string objectClass = context.GetObjecClass();
            if (String.CompareOrdinal(objectClass, "user") != 0 && String.CompareOrdinal(objectClass, "group") != 0)
            {
                ADUCMenuExtension.GetLogger().Trace("OnUndoSuspendOperation unsupported object class");
                throw new Exception("OnUndoSuspendOperation unsupported object class");
            }

            try
            {
                PolicyConfig[] configs = runConfig;
                if (configs == null)
                {
                    return;
                }

                // Passes context.IsSilentMode, like OnSuspendOperation.
                SuspendStatusManger sm              = new SuspendStatusManger(context.GetConnectionManager(), context.IsSilentMode);

                bool isSuspended                    = false;
                string initiator                    = "";
                string suspensionId                 = "";
                var bIsSuspended = sm.IsObjectSuspended(context.GetObjectPath(), out isSuspended, out suspensionId, out initiator);
                // Removes the delayed undo flag before the suspended check, just as the
                // interactive undo does.
                sm.RemoveDelayedSuspendUndoSuspendFlag(context.GetObjectPath(), false);
                if ( bIsSuspended == false )
                {
                    ADUCMenuExtension.GetLogger().Trace("Object already undo suspended.");

                    throw new Exception(Resources.ObjectAlreadyUndoSuspended);
                }

                ObjectOperationsReport undoSuspendReport = null;
                try
                {
                    var savedReport = sm.ReadReport( context.GetObjectPath(), SuspendStatusManger.SuspendReportId );
                    // There is no file fallback here: a non-suspended flag or blank stored text
                    // throws, and the inner catch returns without a message.
                    if( isSuspended == false || String.IsNullOrWhiteSpace(savedReport) == true )
                    {
                        throw new Exception("Undo suspend data wasn't found.");                     
                    }
                    else
                    {
                        undoSuspendReport                       = ObjectOperationsReport.FromXml( savedReport );
                    }

                    if( undoSuspendReport == null )
                    {
                        throw new Exception();
                    }
                }
                catch(Exception)
                {                    
                    return;
                }

                /// Validate saved undo suspend data
                if (undoSuspendReport.Operations.Count > 0)
                {
                    // The same object-id check as the interactive undo; this path also uses a
                    // message box when the ids differ.
                    using (DirectoryEntry deTarget = context.GetConnectionManager().CreateDirectoryEntry(context.GetObjectPath(), true))
                    {
                        if (undoSuspendReport.Operations[0].OpeartionData.ObjectId != deTarget.Guid)
                        {
                            MessageBox.Show(String.Format(Resources.InvalidUndoSuspendData, deTarget.Name), Resources.SuspendToolMessageBoxTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            return;
                        }
                    }
                }

                var policiesForRun  = configs;                                
                var sInitiator      = (WindowsIdentity.GetCurrent() == null) ? String.Empty : WindowsIdentity.GetCurrent().Name;
                if( String.IsNullOrWhiteSpace(initiator) == false )
                {
                    sInitiator      = initiator;
                }

                ADUCMenuExtension.GetLogger().Trace("Initiator:{0}", sInitiator);

                // create executor
                ADUCMenuExtension.GetLogger().Trace("Create PoliciesExecutor");
                PoliciesExecutor executor = new PoliciesExecutor(context, policiesForRun.ToList(), sInitiator);
                
                ObjectOperationsReport operationsReport;

                // invoke sync execution
                ADUCMenuExtension.GetLogger().Trace("Run UndoSuspend>>>");
                // Synchronous undo driven by the report parsed from AD; the result is only logged.
                ExecutionResult execResult = executor.UndoSuspend(undoSuspendReport, out operationsReport);
                ADUCMenuExtension.GetLogger().Trace("Finish UndoSuspend<<<");

                ADUCMenuExtension.GetLogger().Trace("Status:{0}", execResult.ToString());
              
                string xml              = String.Empty;
                // Same timestamp and cleaned short name as the other paths. It is built outside
                // the report try, so an error here is caught by the outer catch.
                var sDatePart           = String.Format("{0} {1}", DateTimeOffset.Now.ToString("yyyy-MM-dd HH.mm.ss"), CleanFileName(operationsReport.ObjectShortName));

                // making report
                try
                {
                    xml = operationsReport.ToXML();
                    ADUCMenuExtension.GetLogger().Trace("Report Xml:{0}\n", xml);                    

                    // save report to AD attribute
                    if (context.Configuration.SaveUndoReportToAd)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to AD attribute");
                        var sReport         = xml;                        
                        // Stored under UndoSuspendReportId, leaving the suspend report id
                        // untouched.
                        sm.WriteReport(executor.ExecContext.ObjectAdsPath, SuspendStatusManger.UndoSuspendReportId, sReport);
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Write report to AD attribute");
                    }                    

                    // save report data to path
                    try
                    {
                        if (context.Configuration.SaveUndoReportsData)
                        {
                            ADUCMenuExtension.GetLogger().Trace("Write report data to folder: {0}", context.Configuration.UndoReportsDataFolder ?? String.Empty);                        
                            if (String.IsNullOrWhiteSpace(context.Configuration.UndoReportsDataFolder) == false)
                            {
                                // Create folder if it doesnt exist
                                if (File.Exists(context.Configuration.UndoReportsDataFolder) == false)
                                {
                                    Directory.CreateDirectory(context.Configuration.UndoReportsDataFolder);
                                }

                                string fullFileName = String.Format("{0}\\Undo Suspend Data {1}.xml", context.Configuration.UndoReportsDataFolder, sDatePart);

                                ADUCMenuExtension.GetLogger().Trace( "Filename: {0}", fullFileName );
                                using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                                {
                                    file.Write(xml);
                                    file.Close();
                                }
                                ADUCMenuExtension.GetLogger().Trace("Save Filename: {0} - Success", fullFileName);
                            }
                        }
                        else
                        {
                            ADUCMenuExtension.GetLogger().Trace("Skip - Write report data to folder");
                        }
                    }
                    catch (Exception ex)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("Write report data to folder |", ex);
                    }                    

                    // save report to path. Save as HTML
                    if (context.Configuration.SaveUndoReports)
                    {
                        ADUCMenuExtension.GetLogger().Trace("Write report to folder: {0}", context.Configuration.UndoReportsFolder ?? String.Empty);                        
                        if (String.IsNullOrWhiteSpace(context.Configuration.UndoReportsFolder) == false)
                        {
                            // Create folder if it doesnt exist
                            if (File.Exists(context.Configuration.UndoReportsFolder) == false)
                            {
                                Directory.CreateDirectory(context.Configuration.UndoReportsFolder);
                            }

                            ReportGenerator rptgen  = new ReportGenerator();
                            string sHtmlReport      = rptgen.GenerateReport(xml);

                            // Builds the undo folder, a backslash, "Undo Suspend Report", the date
                            // part and .html; no path is kept because nothing is opened
                            // afterwards.
                            string fullFileName     = String.Format("{0}\\Undo Suspend Report {1}.html", context.Configuration.UndoReportsFolder, sDatePart);

                            ADUCMenuExtension.GetLogger().Trace( "Report html file: {0}", fullFileName );
                            using (StreamWriter file = new StreamWriter(fullFileName, false, UTF8Encoding.UTF8))
                            {
                                file.Write(sHtmlReport);
                                file.Close();
                            }
                            ADUCMenuExtension.GetLogger().Trace("Save report Filename: {0} - Success", fullFileName);
                        }
                    }
                    else
                    {
                        ADUCMenuExtension.GetLogger().Trace("Skip - Save report to folder");
                    }                    
                }
                catch( Exception ex )
                {
                    ADUCMenuExtension.GetLogger().ErrorException( "Can't generate report", ex);
                }                
            }
            catch ( Exception ex )
            {
                ADUCMenuExtension.GetLogger().ErrorException( "OnUndoSuspendOperation UI |", ex );
            }

            // Reached after the try completes or its catch logs. The early returns inside the try
            // skip this exit log.
            ADUCMenuExtension.GetLogger().Info("OnUndoSuspendOperation<<");
        }

        /// <summary>
        /// Creates the three menu items. Each OnClick delegate is bound to this instance, and
        /// display and help texts come from the resources.
        /// </summary>
        public MenuManager()
        {
            _mapCommands        = new Dictionary<MenuCommandsID, MenuItemData>()
            {
                { MenuCommandsID.Suspend, new MenuItemData() 
                    { Id              = MenuCommandsID.Suspend, 
                    MenuDisplayName   = Resources.commandSuspend, 
                    MenuHelpString    = Resources.commandSuspend_HelpString,
                    OnClick           = OnSuspendClicked }
                },
                { MenuCommandsID.UndoSuspend, new MenuItemData() 
                    { Id              = MenuCommandsID.UndoSuspend, 
                    MenuDisplayName   = Resources.CommandUndoSuspend, 
                    MenuHelpString    = Resources.CommandUndoSuspend_HelpString,
                    OnClick           = OnUndoSuspendClicked }
                },
                { MenuCommandsID.ViewSuspensionReport, new MenuItemData() 
                    { Id              = MenuCommandsID.ViewSuspensionReport,
                    MenuDisplayName   = Resources.commandViewSuspensionReport,
                    MenuHelpString    = Resources.commandViewSuspensionReport_HelpString,
                    OnClick           = OnViewSuspensionReporClicked }
                }
            };
        }                
              
        /// <summary>
        /// Returns the same item objects held in the map, so visibility changes made later by
        /// CalculateVisibility show through. The order is the reverse of the dictionary's
        /// enumeration order.
        /// </summary>
        public IEnumerable<MenuItemData> GetMenuItems()
        {
            return _mapCommands.Values.Reverse();
        }
        /// <summary>
        /// Aggregate removes one invalid character per step, replacing all of its occurrences each
        /// time. For example, "x:y" has its colon removed and becomes "xy". A null name would throw
        /// at the first Replace.
        /// </summary>
        static string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }

        /// <summary>
        /// Any id of 3 or more returns null. A smaller id is cast to MenuCommandsID and looked up
        /// with the indexer, which throws KeyNotFoundException if no entry has that value.
        /// </summary>
        public MenuItemData GetCommand( UInt32 uExtCommmandId )
        {
            if( 3u <= uExtCommmandId )
            {
                return null;
            }

            return _mapCommands[(MenuCommandsID)uExtCommmandId];
        }

        /// <summary>
        /// Hides all three items for classes other than "user" and "group", and for a selection
        /// count other than one. Otherwise the suspend state decides: a suspended object shows Undo
        /// and View report, an unsuspended one shows Suspend only.
        /// </summary>
        public void CalculateVisibility( ExtensionContext context )
        {
            var thisAssemblyInfo        = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location );

            string objecClass           = context.GetObjecClass();
            ADUCMenuExtension.GetLogger().Trace(String.Format("CalculateVisibility: ObjectClass={0}", objecClass));
            // String equality here is ordinal and case-sensitive, the same rule as the
            // CompareOrdinal checks in the handlers.
            if ("user" != objecClass &&
                "group" != objecClass )
            {
                foreach (KeyValuePair<MenuCommandsID, MenuItemData> item in _mapCommands)               
                    item.Value.Visible      = false;

                return;
            }

            // A null selection list passes this check and the items stay visible; only a non-null
            // list with a count other than one hides them.
            if (context.SelectedObjects != null && context.SelectedObjects.Count != 1)
            {
                foreach (KeyValuePair<MenuCommandsID, MenuItemData> item in _mapCommands)               
                    item.Value.Visible      = false;

                return;
            }

            bool isSuspended            = false;
            string initiator            = "";
            string suspensionId         = "";
            SuspendStatusManger sm      = new SuspendStatusManger(context.GetConnectionManager(), false);
            // Queries the directory each time visibility is calculated; its return value alone
            // sets the three flags.
            bool res                    = sm.IsObjectSuspended(context.GetObjectPath(), out isSuspended, out suspensionId, out initiator);
            // Simply the negation of res, so Suspend and the other two items are never visible
            // together once this point is reached.
            bool isProductActive        = !res;
            
            _mapCommands[MenuCommandsID.Suspend].Visible                    = isProductActive;            
            _mapCommands[MenuCommandsID.UndoSuspend].Visible                = res;
            _mapCommands[MenuCommandsID.ViewSuspensionReport].Visible       = res;
        }        

        /// <summary>
        /// Reads the AssemblyProductAttribute of the executing assembly, without inherited
        /// attributes. It returns the first attribute's Product, or an empty string when the
        /// attribute is absent.
        /// </summary>
        public String AssemblyProduct
        {
            get 
            {
                object[] attributes     = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }
    }
}
