/*
 * View model for the group undo-suspend dialog. InitFromPolicyConfigs fills fixed defaults for
 * when the undo takes effect and loads licence data through InitLicInfo. The two browse commands
 * let the user pick report folders and are enabled only while the matching save flag is set.
 * ExportConfig asks for a file name, overlays this dialog's report settings and policy onto the
 * configuration returned by ConfigManager.LoadConfiguration(null), and saves the result to that
 * file.
 */
using Cyverex.CommonUI;
using Microsoft.Win32;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Forms;
    using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
    using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

    public class GroupUndoSuspendDialogViewModel : VMBaseWithAbout
    {    
        #region BindProp

        public UndoSuspendOptionsEnum UndoSuspendOptions { get; set; }

        public int UndoSuspendAfterXDays { get; set; }

        public DateTime UndoSuspendAtDate { get; set; }

        /// <summary>
        /// The defaults are: undo immediately, a fixed date seven days from now, or 30 days after
        /// submission; none of them is read from the stored configuration.
        /// </summary>
        public void InitFromPolicyConfigs()
        {
            UndoSuspendOptions = UndoSuspendOptionsEnum.Immediately;
            UndoSuspendAtDate = DateTime.Now.AddDays(7);
            UndoSuspendAfterXDays = 30;

            InitLicInfo();

            ADUCMenuExtension.GetLogger().Trace("InitFromPolicyConfigs");
        }

        /// <summary>
        /// Returns one group policy built with its default constructor; unlike the user dialog, it
        /// copies no property of this view model into it.
        /// </summary>
        public PolicyConfig[] GetPolicyConfigs()
        {
            PolicyConfig[] ret =
            {
                new UndoGeneralGroupSuspendPolicyConfig() 
            }; 

            return ret;
        }

        public bool SaveUndoReportToAd { get; set; }

        public bool SaveUndoReports { get; set; }
        public bool SaveUndoReportsData { get; set; }
        public string UndoReportsFolder { get; set; }

        public string UndoReportsDataFolder { get; set; }

        /// <summary>
        /// CanExecute for BrowseReportsDataFolder, so the button follows the SaveUndoReportsData
        /// flag.
        /// </summary>
        public bool CanShowBrowseReportsDataFolder()
        {
            return SaveUndoReportsData;
        }

        /// <summary>
        /// Each read builds a new RCommand. The folder dialog is parented to the window handle in
        /// Hwnd, and cancelling it leaves the path unchanged.
        /// </summary>
        public ICommand BrowseReportsDataFolder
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
                            UndoReportsDataFolder = dialog.SelectedPath;
                            // These are plain auto-properties, so the binding learns of the new
                            // path only through this explicit Notify.
                            Notify("UndoReportsDataFolder");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure to open the dialog is logged and swallowed, and the user
                        // sees nothing.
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
        /// Matches the ExportConfig.ExportDlg signature and takes the window that owns the save
        /// dialog.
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
                // A blank file name ends the export quietly.
                if (string.IsNullOrWhiteSpace(filename))
                    return;
                try
                {
                    // Starts from the configuration that LoadConfiguration returns for a null
                    // argument; if that is null, nothing is written and nothing is reported.
                    ToolConfiguration config = ConfigManager.LoadConfiguration(null);
                    if (config != null)
                    {
                        config.SaveUndoReportsData = SaveUndoReportsData;
                        config.SaveUndoReports = SaveUndoReports;
                        config.SaveUndoReportToAd = SaveUndoReportToAd;
                        config.UndoReportsFolder = UndoReportsFolder;
                        config.UndoReportsDataFolder = UndoReportsDataFolder;
                        PolicyConfig[] ps = GetPolicyConfigs();
                        if (ps != null)
                        {
                            foreach (PolicyConfig p in ps)
                            {
                                // The group dialog passes false here, while the user dialog passes
                                // true.
                                config.UpdateSetPolicyConfig(p, false);
                            }
                        }
                        ConfigManager.SaveConfiguration(config, filename);
                    }
                }
                catch (Exception e)
                {
                    // Load, update and save failures are only traced, and the dialog shows the
                    // user no error.
                    ADUCMenuExtension.GetLogger().TraceException("SaveConfiguration", e);
                }
            }
        }

        #endregion ExportConfig
    }
}
