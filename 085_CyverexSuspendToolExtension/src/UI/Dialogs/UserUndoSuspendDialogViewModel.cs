/*
 * View model for the user undo-suspend dialog, built like the group one but with password and
 * account options. InitFromPolicyConfigs sets the same timing defaults and then copies three flags
 * from the stored user undo policy in Context.Configuration. GetPolicyConfigs turns the current
 * option values, including the typed password, into one user policy. ExportConfig merges that
 * policy into the configuration loaded by ConfigManager.LoadConfiguration(null) before saving it
 * to the file the user chose. UserUndoSuspendDlg performs the password checks.
 */
using Cyverex.CommonUI;
using Microsoft.Win32;
using System.Windows.Input;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Forms;
    using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
    using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

    public class UserUndoSuspendDialogViewModel : VMBaseWithAbout
    {
        #region BindProp

        public UndoSuspendOptionsEnum UndoSuspendOptions { get; set; }

        public int UndoSuspendAfterXDays { get; set; }

        public DateTime UndoSuspendAtDate { get; set; }

        public string AboutText { get; set; }

        /// <summary>
        /// MustChangePWd, SetNewPassword and SetAccountExpiredNever are loaded from the stored
        /// policy by InitFromPolicyConfigs and written back by GetPolicyConfigs.
        /// </summary>
        public bool MustChangePWd { get; set; }
        /// <summary>
        /// UserUndoSuspendDlg compares Password and ConfirmPassword only when SetNewPassword is
        /// set, and only Password goes into the policy.
        /// </summary>
        public string Password { get; set; }

        public string ConfirmPassword { get; set; }

        public bool SetNewPassword { get; set; }
        
        public bool SetAccountExpiredNever { get;set; }     

        /// <summary>
        /// The timing defaults are set before the context check, so they hold even when no stored
        /// configuration is available.
        /// </summary>
        public void InitFromPolicyConfigs()
        {
            UndoSuspendOptions = UndoSuspendOptionsEnum.Immediately;
            UndoSuspendAtDate = DateTime.Now.AddDays(7);
            UndoSuspendAfterXDays = 30;

            InitLicInfo();

            ADUCMenuExtension.GetLogger().Trace("InitFromPolicyConfigs");

            // A missing context, configuration or policy list is logged as an error and leaves the
            // three flags at their current values.
            if (Context == null || Context.Configuration == null || Context.Configuration.UndoUserPolicyConfigs == null)
            {
                ADUCMenuExtension.GetLogger().Error("[InitFromPolicyConfigs]Context == null || Context.Configuration == null || Context.Configuration.UserPolicyConfigs == null");
                return;
            }

            foreach (PolicyConfig p in Context.Configuration.UndoUserPolicyConfigs)
            {
                // Entries are matched by their configuration type string; if several match, the
                // last one's flags win, and other policy types are skipped.
                if (p.GetConfigType() == "UndoGeneralUserSuspendPolicy")
                {
                    // An entry reporting this type name is treated as an
                    // UndoGeneralUserSuspendPolicyConfig; if it is not one, this cast throws.
                    UndoGeneralUserSuspendPolicyConfig gup = (UndoGeneralUserSuspendPolicyConfig)p;
                    MustChangePWd = gup.UserMustChangePwd;
                    SetNewPassword = gup.SetNewPassword;
                    SetAccountExpiredNever = gup.SetAccountExpiredNever;
                }
            }
        }

        /// <summary>
        /// Builds a fresh policy on each call from the current bound values, so the typed Password
        /// becomes its SpecifiedPassword.
        /// </summary>
        public PolicyConfig[] GetPolicyConfigs()
        {
            PolicyConfig[] ret =
            {
                new UndoGeneralUserSuspendPolicyConfig()
                {
                    UserMustChangePwd = MustChangePWd,
                    SpecifiedPassword = Password,
                    SetNewPassword = SetNewPassword,
                    SetAccountExpiredNever = SetAccountExpiredNever
                }
            };

            return ret;
        }

        public bool SaveUndoReportToAd { get; set; }

        public bool SaveUndoReports { get; set; }
        public bool SaveUndoReportsData { get; set; }
        public string UndoReportsFolder { get; set; }

        public string UndoReportsDataFolder { get; set; }

        /// <summary>
        /// Enables BrowseReportsDataFolder only while SaveUndoReportsData is set;
        /// CanShowBrowseReportsFolder does the same for SaveUndoReports.
        /// </summary>
        public bool CanShowBrowseReportsDataFolder()
        {
            return SaveUndoReportsData;
        }

        public ICommand BrowseReportsDataFolder
        {
            get
            {
                // A new RCommand is built on each read. The folder dialog is owned by the window
                // behind Hwnd, and a cancelled dialog changes nothing.
                return new RCommand(() =>
                {
                    try
                    {
                        var dialog = new FolderBrowserDialog();
                        if (dialog.ShowDialog(new Wpf32Window(Hwnd)) == DialogResult.OK)
                        {
                            UndoReportsDataFolder = dialog.SelectedPath;
                            // Auto-properties raise no change event, so Notify tells the binding
                            // about the chosen path.
                            Notify("UndoReportsDataFolder");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Failures are logged and not shown to the user.
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", exception);
                    }
                }, CanShowBrowseReportsDataFolder);
            }
        }

        public bool CanShowBrowseReportsFolder()
        {
            return SaveUndoReports;
        }

        public ICommand BrowseReportsFolder
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        var dialog = new FolderBrowserDialog();
                        if (dialog.ShowDialog(new Wpf32Window(Hwnd)) == DialogResult.OK)
                        {
                            UndoReportsFolder = dialog.SelectedPath;
                            Notify("UndoReportsFolder");
                        }
                    }
                    catch (Exception exception)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("[Can't Show BrowseReportsDataFolder dialog]", exception);
                    }
                }, CanShowBrowseReportsFolder);
            }
        }

        #endregion BindProp
        
        #region ExportConfig

        /// <summary>
        /// Same flow as the group dialog's export, except the user policy is merged with true as
        /// the second UpdateSetPolicyConfig argument.
        /// </summary>
        protected override void ExportConfig(Window hwnd)
        {
            SaveFileDialog openFileDialog = new SaveFileDialog();
            openFileDialog.FileName = Resources.DefaultConfigFileName_CyverexSuspendToolConfiguration; // Default file name
            openFileDialog.DefaultExt = ".xml"; // Default file extension
            openFileDialog.Filter = Resources.DefaultConfigFileName_Format; // Filter files by extension

            // Show save file dialog box
            bool? result = openFileDialog.ShowDialog(hwnd);

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string filename = openFileDialog.FileName;
                if (string.IsNullOrWhiteSpace(filename))
                    return;
                try
                {
                    // A null result from LoadConfiguration skips the save without any message.
                    ToolConfiguration config = ConfigManager.LoadConfiguration(null);
                    if (config != null)
                    {
                        config.SaveUndoReportsData = SaveUndoReportsData;
                        config.SaveUndoReports = SaveUndoReports;
                        config.SaveUndoReportToAd = SaveUndoReportToAd;
                        config.UndoReportsFolder = UndoReportsFolder;
                        config.UndoReportsDataFolder = UndoReportsDataFolder;
                        // GetPolicyConfigs is read at export time, so the exported policy reflects
                        // whatever the dialog fields hold now.
                        PolicyConfig[] ps = GetPolicyConfigs();
                        if (ps != null)
                        {
                            foreach (PolicyConfig p in ps)
                            {
                                config.UpdateSetPolicyConfig(p, true);
                            }
                        }
                        ConfigManager.SaveConfiguration(config, filename);
                    }
                }
                catch (Exception e)
                {
                    // The failure is only traced; the user gets no error message.
                    ADUCMenuExtension.GetLogger().TraceException("SaveConfiguration", e);
                }
            }
        }

        #endregion ExportConfig
    }
}
