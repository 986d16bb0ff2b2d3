/*
 * Edits the email notification settings, SMTP or the Exo type, on a working copy of the server's
 * PolicyManagerSettings. The constructor loads the settings and keeps a clone as the baseline.
 * Each property setter writes into the working copy and calls Update so the Save and Cancel
 * buttons re-evaluate. SettingsEqual compares the working copy with the baseline to decide whether
 * Save and Cancel are enabled. Save merges in fields this page does not edit, stores the result,
 * then reloads both copies. Cancel and Refresh discard edits by reloading from the server. The
 * notify-address picker merges directory selections into a comma-separated list.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.CommonDialogs;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.O365Credentials;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.ViewModel.CannedModels;
using PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class EmailSettings : LeftTreeItem
    {
        /// <summary>
        /// Baseline as last loaded or saved. It is compared with _settings to detect unsaved edits.
        /// </summary>
        private PolicyManagerSettings _initialSettings;
        /// <summary>
        /// Working copy that every bound property reads and writes.
        /// </summary>
        private PolicyManagerSettings _settings;
        /// <summary>
        /// Pairs of email type and display label offered to the type selector.
        /// </summary>
        private readonly IEnumerable<Tuple<EmailSettingsTypeEnum, string>> _emailSettingsTypes;
        private MTObservableCollection<SettingVariable> _settingsVariables;

        /// <summary>
        /// When true, a successful save shows no message box. Test-mail sending sets it around its
        /// own save.
        /// </summary>
        public bool IsSilentMode { get; set; }
        public CommunicationMgr CommunicationManager { get; set; }


        public EmailSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            this.CommunicationManager = ParentVM.CommunicationManager;
            this.ItemName = Resources.ItemName_EmailSettingsSMTP;
            this.LastUpdatedString = DateTime.Now.ToString("G");

            this._settings = this.CommunicationManager.GetSettings();
            // An empty limit is replaced before the baseline is cloned, so the default value does
            // not count as an unsaved change.
            if (string.IsNullOrWhiteSpace(this._settings.SmtpLimit)) this._settings.SmtpLimit = "Unlimited";
            this._initialSettings = ObjectCopier.Clone(this._settings);

            this._emailSettingsTypes = new List<Tuple<EmailSettingsTypeEnum, string>>()
            {
                new Tuple<EmailSettingsTypeEnum, string>(EmailSettingsTypeEnum.Smtp, Resources.MailSettingsSmtpType),
                new Tuple<EmailSettingsTypeEnum, string>(EmailSettingsTypeEnum.Exo, Resources.MailSettingsExoType),
            };

            InitGeneralVariablesNames();
        }

        public override string GetLocationPath()
        {
            var sb = new StringBuilder();
            sb.Append("Home > Configuration > Settings");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }

        public Visibility LinksSectionVisibility { get => Visibility.Collapsed; }
        /// <summary>
        /// The variable token list is shown only when design mode is active. A null flag counts as
        /// off.
        /// </summary>
        public Visibility IsTokensVisiblilty { get => RootNode.DesignModeActivated.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed; }

        public string Title { get => Resources.ItemName_EmailSettingsSMTP; }
        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360015562592";
        }

        public override Visibility RefreshVisibility { get => Visibility.Visible; }
        public override string RefreshTooltip { get => Resources.Button_RefreshEmailSettingsSettingsTooltip; }
        /// <summary>
        /// If there are unsaved differences, the user must confirm losing them. Declining leaves
        /// everything as it is. Otherwise CancelCommand reloads the settings from the server.
        /// </summary>
        public override ICommand RefreshCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (CanShowCancelCommand())
                        {
                            var msg = Resources.ConfirmEmailSettingsChangesLose;

                            if (MessageBoxResult.Yes != FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd,
                                Resources.MessageBoxCaption, msg))
                            {
                                return;
                            }

                        }

                        this.CancelCommand.Execute(null);
                    },
                    () => true
                );
            }
        }

        /// <summary>
        /// Builds the label-to-token list shown for the SMTP settings. A label ending in a colon
        /// has it stripped, so "Limit:" would be listed as "Limit". The dictionary initializer
        /// throws if the resource label equals one of the literal keys.
        /// </summary>
        private void InitGeneralVariablesNames()
        {
            _settingsVariables = new MTObservableCollection<SettingVariable>();

            var variableList = new Dictionary<string, string>()
            {
                { "SMTP Server",  "$SMTP_Server" },
                { "SMTP Port",  "$SMTP_Port" },
                { "Encrypted connection (SSL)",  "$SMTP_UseSSL" },
                { Resources.SMTPCredential,  "$SMTP_Credential" },

                { "Notification & Alert Email Address",  "$SMTP_Notify" },
                { "From",  "$SMTP_From" },
                { "Limit",  "$SMTP_Limit" },

            };

            foreach (var entry in variableList)
            {
                var settingName = entry.Key;

                if(settingName.EndsWith( ":") )
                {
                    settingName = settingName.Remove(settingName.Length - 1);
                }


                _settingsVariables.Add(new SettingVariable()
                {
                    Name = settingName,
                    Variable = entry.Value
                });

            }            
        }


        public override string GetIconName()
        {
            return "EmailGear16hp";
        }
        public override string GetBigIconName()
        {
            return "EmailGear64hp";
        }


        /// <summary>
        /// Raising change for the command properties makes the bindings fetch new RCommand
        /// instances, which re-runs CanShowSaveCommand and CanShowCancelCommand.
        /// </summary>
        private void Update()
        {
            Notify("SaveCommand");
            Notify("CancelCommand");
        }

        /// <summary>
        /// Used after a reload, so the SMTP fields and the timestamp re-read the replaced
        /// _settings.
        /// </summary>
        private void UpdateField()
        {
            this.Notify("SmtpServerName");
            this.Notify("SmtpPort");
            this.Notify("SmtpAccountName");
            this.Notify("SmtpPassword");
            this.Notify("SmtpFrom");
            this.Notify("SmtpEnableSSL");
            this.Notify("SmtpNotify");
            this.Notify("SmtpLimit");

            this.Notify("LastUpdatedString");
          

        }

        /// <summary>
        /// Changing the type also changes which fields SettingsEqual compares. Both visibilities
        /// are raised so only the matching panel stays shown.
        /// </summary>
        public EmailSettingsTypeEnum EmailSettingsType
        {
            get { return this._settings.EmailSettingsType; }
            set
            {
                this._settings.EmailSettingsType = value;
                this.Update();
                this.Notify("SmtpSettingsVisibility");
                this.Notify("ExoSettingsVisibility");
            }
        }
        public IEnumerable<Tuple<EmailSettingsTypeEnum, string>> EmailSettingsTypes { get => _emailSettingsTypes; }

        public Visibility SmtpSettingsVisibility
        {
            get
            {
                if (this.EmailSettingsType != EmailSettingsTypeEnum.Smtp) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility ExoSettingsVisibility
        {
            get
            {
                if (this.EmailSettingsType != EmailSettingsTypeEnum.Exo) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        // General
        public MTObservableCollection<SettingVariable> SettingsVariables { get => _settingsVariables; }

        //SMTP
        public string SmtpServerName
        {
            get { return this._settings.SmtpServerName; }
            set
            {
                this._settings.SmtpServerName = value;
                this.Update();
            }
        }

        public int SmtpPort
        {
            get { return this._settings.SmtpPort; }
            set
            {
                this._settings.SmtpPort = value;
                this.Update();
            }
        }

        public string SmtpAccountName
        {
            get { return this._settings.SmtpAccountName; }
            set
            {
                this._settings.SmtpAccountName = value;
                this.Update();
            }
        }

        public string SmtpPassword
        {
            get { return this._settings.SmtpPassword; }
            set
            {
                this._settings.SmtpPassword = value;
                this.Update();
            }
        }

        public string SmtpFrom
        {
            get { return this._settings.SmtpFrom; }
            set
            {
                this._settings.SmtpFrom = value;
                this.Update();
            }
        }

        public string SmtpLimit
        {
            get { return this._settings.SmtpLimit; }
            set
            {
                this._settings.SmtpLimit = value;
                this.Update();
            }
        }


        public bool SmtpEnableSSL
        {
            get { return this._settings.SmtpEnableSSL; }
            set
            {
                this._settings.SmtpEnableSSL = value;
                this.Update();
            }
        }

        public string SmtpNotify
        {
            get { return this._settings.SmtpNotify; }
            set
            {
                this._settings.SmtpNotify = value;
                this.Update();
            }
        }

        //EmailExchange Online
        public string ExoMailSettingsMailbox
        {
            get { return this._settings.ExoSenderMailbox; }
            set
            {
                this._settings.ExoSenderMailbox = value;
                this.Update();
            }
        }

        public string ExoDefaultMailbox
        {
            get { return this._settings.ExoDefaultMailbox; }
            set
            {
                this._settings.ExoDefaultMailbox = value;
                this.Update();
            }
        }


        /// <summary>
        /// Replaces SmtpNotify with the picker's merged list. Notify with an empty name tells WPF
        /// that every property may have changed.
        /// </summary>
        public ICommand ShowPickerNotifyCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        SmtpNotify = EmailPicker(this.SmtpNotify);
                        Notify("");
                    },
                    () => true
                );
            }
        }


        /// <summary>
        /// Returns the chosen folder on OK and the passed-in folder otherwise. A failure is logged
        /// and shown, and the original value is returned.
        /// </summary>
        private string SelectFolder(string folder)
        {
            var sFld = folder;
            try
            {
                var dlg = new FolderBrowserDialog();
                dlg.SelectedPath = folder ?? "";

                if (dlg.ShowDialog(new Wpf32Window(ParentVM.Hwnd)) == DialogResult.OK)
                {
                    sFld = dlg.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "[FolderBrowser failed]");
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
            }

            return sFld;
        }

        private string EmailPicker(string currentStr)
        {
            try
            {
                var dlg = new DirectoryObjectDialog
                {
                    MultiSelect = true,
                    TargetComputer = null
                };
                // Limits the picker to user objects in the global catalog scope.
                dlg.AddScope(DirectoryScope.GlobalCatalog, true, false, false, false, false, false, DirectoryObjectDialog.SelGroupType.Users);

                if (dlg.ShowDialog(new Wpf32Window(ParentVM?.Hwnd)) == DialogResult.OK)
                {
                    var str = currentStr ?? string.Empty;
                    str = str.Trim();

                    var isToken = false;
                    var emails = new List<string>();

                    // A value starting with {, (, @ or $ is treated as a token, such as
                    // "$SMTP_Notify". It is not split, so it is replaced by the picked addresses
                    // alone.
                    if (str.StartsWith("{") || str.StartsWith("(") || str.StartsWith("@") || str.StartsWith("$"))
                    {
                        isToken = true;
                    }

                    if (!isToken)
                    {
                        str = str.Replace(";", ",");
                        emails = str.Split(',').Select(o => o.Trim(' ', '\n', '\r')).Where(o => !string.IsNullOrWhiteSpace(o))
                           .ToList();
                    }

                    foreach (var sels in dlg.Selections)
                    {
                        // Only selections with a directory path and a non-blank mail attribute are
                        // added.
                        if (sels != null && sels.ADSPath != null && !string.IsNullOrWhiteSpace(sels.Mail) &&
                            !emails.Contains(sels.Mail, StringComparer.OrdinalIgnoreCase))
                            emails.Add(sels.Mail);
                    }

                    currentStr = string.Join(",", emails);
                }
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
            }

            return currentStr;
        }


        /// <summary>
        /// Opens the SMTP tip link from resources with the shell. Any failure to start it is shown
        /// as an error.
        /// </summary>
        public ICommand OpenSmtpurl
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            Process.Start(Resources.SMPTTipUrl);
                        }
                        catch (Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                        }
                    },
                    () => true
                );
            }
        }

        /// <summary>
        /// Saves silently first so the test mail uses the values currently on screen, then opens
        /// the modal test-mail window with its view model wired to it.
        /// </summary>
        public ICommand SendTestMail
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        IsSilentMode = true;
                        this.SaveCommand.Execute(null);
                        IsSilentMode = false;

                        var dlg = new SendTestMailViewModel();
                        dlg.ParentVM = this.ParentVM;

                        var wnd = new SendTestMailSplash();
                        wnd.DataContext = dlg;
                        dlg.Hwnd = wnd;
                        wnd.ShowDialog();
                    },
                    () => !IsBusy
                );
            }
        }

        /// <summary>
        /// Same steps as SendTestMail, exposed as a method for callers that do not go through a
        /// command.
        /// </summary>
        public void SendTestMailCommand()
        {
            IsSilentMode = true;
            this.SaveCommand.Execute(null);
            IsSilentMode = false;

            var dlg = new SendTestMailViewModel();
            dlg.ParentVM = this.ParentVM;

            var wnd = new SendTestMailSplash();
            wnd.DataContext = dlg;
            dlg.Hwnd = wnd;
            wnd.ShowDialog();
        }

        /// <summary>
        /// Save is enabled exactly when there are unsaved differences.
        /// </summary>
        public bool CanShowSaveCommand()
        {           
            return CanShowCancelCommand();
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {

                        // The password is transformed only when it differs from the baseline. An
                        // untouched value loaded from the server is sent as it is and is not
                        // transformed a second time.
                        if (String.Compare(this._settings.SmtpPassword, this._initialSettings.SmtpPassword, StringComparison.Ordinal) != 0)
                        {
                            this._settings.SmtpPassword = DiffieHellman.EcDiffieHellman(this._settings.SmtpPassword);
                        }

                        // The latest server copy supplies the export and report containers,
                        // templates, output style and type, and the execution account. Saving
                        // therefore keeps whatever those fields hold on the server now, not the
                        // values held since this page loaded.
                        var pmSettings = CommunicationManager.GetSettings();

                        _settings.ContainerForExportFiles = pmSettings.ContainerForExportFiles;
                        _settings.ContainerForReportFiles = pmSettings.ContainerForReportFiles;
                        _settings.TemplatesContainer = pmSettings.TemplatesContainer;
                        _settings.DefaultOutputStyle = pmSettings.DefaultOutputStyle;
                        _settings.DefaultOutputType = pmSettings.DefaultOutputType;
                        _settings.AccountToExecuteRules = pmSettings.AccountToExecuteRules;

                        if (this.CommunicationManager.SaveSettings(this._settings))
                        {
                            // After a successful save both copies are reloaded from the server, so
                            // Save and Cancel disable again. A failed save leaves both copies as
                            // they were.
                            this._settings = this.CommunicationManager.GetSettings();
                            this._initialSettings = ObjectCopier.Clone(this._settings);
                            if (!IsSilentMode)
                                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
                        }

                    },
                    () => CanShowSaveCommand()
                );
            }
        }

        /// <summary>
        /// The fields compared depend on the type in settings2, the working copy, and the type
        /// itself is always compared. For example, with the working type Exo, a changed SMTP server
        /// alone still counts as equal. Strings are compared by value with !=.
        /// </summary>
        private bool SettingsEqual(PolicyManagerSettings settings1, PolicyManagerSettings settings2)
        {
            if (settings2.EmailSettingsType == EmailSettingsTypeEnum.Smtp &&
                (settings1.SmtpServerName != settings2.SmtpServerName ||
                settings1.SmtpPort != settings2.SmtpPort ||
                settings1.SmtpEnableSSL != settings2.SmtpEnableSSL ||
                settings1.SmtpAccountName != settings2.SmtpAccountName ||
                settings1.SmtpPassword != settings2.SmtpPassword ||
                settings1.SmtpFrom != settings2.SmtpFrom ||
                settings1.SmtpLimit != settings2.SmtpLimit ||
                settings1.SmtpNotify != settings2.SmtpNotify) ||
                settings2.EmailSettingsType == EmailSettingsTypeEnum.Exo && (
                settings1.ExoSenderMailbox != settings2.ExoSenderMailbox ||
                settings1.ExoDefaultMailbox != settings2.ExoDefaultMailbox) ||
                settings1.EmailSettingsType != settings2.EmailSettingsType
                )
            {
                return false;
            }

            return true;
        }

        public bool CanShowCancelCommand()
        {
            return !SettingsEqual(this._initialSettings, this._settings);
        }

        /// <summary>
        /// Discards edits by reloading from the server and stamping the refresh time. If the server
        /// returns null, the current copies are kept. The baseline takes the fetched object and the
        /// working copy takes a clone, so the two start equal.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        this.LastUpdatedString = DateTime.Now.ToString("G");

                        var settings = this.CommunicationManager.GetSettings();

                        if (settings != null)
                        {
                            this._initialSettings = settings;
                            this._settings = ObjectCopier.Clone(settings);
                            this.UpdateField();
                        }
                    },
                    () => this.CanShowCancelCommand()
                );
            }
        }
    }
}
