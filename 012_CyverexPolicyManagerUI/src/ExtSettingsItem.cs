/*
 * Serves as the view model for one connected-system extension's settings page in the left tree. It
 * builds editable parameter view models from the extension's setting definitions, merged with the
 * values stored through the communication manager. It tracks whether they or the enabled flag
 * changed, and writes them back. FillSettings is the central step: the constructor calls it, and
 * so do Save, CheckSettings and the RegisterApp picker action, replacing the parameter set and
 * variable list so the bound view reloads. Check-settings and registration calls run on a
 * background task, and their dialogs are shown in a continuation scheduled on the UI
 * synchronization context. The class also supplies help links, icons, a breadcrumb path, DN
 * helpers and a PowerShell lookup of the system locale and time zone.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManagerUI.Dialogs.O365Credentials;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using NLog;


namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Overrides the LeftTreeItem hooks for location path, help URL and icons, and exposes commands
    /// the settings page binds to.
    /// </summary>
    public class ExtSettingsItem : LeftTreeItem
    {
        /// <summary>
        /// Rebuilt from scratch by every FillSettings call; GetParams(true) on it supplies both the
        /// values to save and the snapshot used for change detection.
        /// </summary>
        protected ParameterSetExtViewModel _settingsValues = null;
        /// <summary>
        /// Change-detection baseline. FillSettings resets it to null, and CanShowCancelCommand
        /// captures it lazily on its first call after the parameter set is initialized.
        /// </summary>
        List<CmdLetParamsInfo> _initialSettingsParam = null;
        /// <summary>
        /// Holds one entry per shown parameter, plus an entry for the enabled flag when the
        /// extension supports it.
        /// </summary>
        MTObservableCollection<SettingVariable> _settingsVariables;
        /// <summary>
        /// Setting definitions in display order; every definition becomes one parameter unless its
        /// Id is in FilteredParameters.
        /// </summary>
        List<PoShSetting> _listSettingDef = null;
        string _extensionID;

        string _extensionName;
        protected ExtensionsConfigContrainer _parentSettingContrainer;
        /// <summary>
        /// Used by the icon lookups; it also lists the Guardian and Okta IDs through the constants
        /// declared at the end of the class.
        /// </summary>
        string[] OnPremExtensions = new[] { "PM.Ext.AD", "PM.Ext.ADLDS", "PM.Ext.CleanAD", "PM.Ext.LyncOnPerm", "PM.Ext.Utils", "PM.Ext.Windows", "PM.Ext.ExchangeOnPrem", GuardianExtension, OktaExtension };
        string[] CloudExtensions = new[] { "Office365Ext", "PM.Ext.MSHybrid", "GSuiteExt" };
        public ConfigWindowViewModel ParentVM { get; set; }
        /// <summary>
        /// Only read inside FillSettings, so changing it has no visible effect until the settings
        /// are reloaded.
        /// </summary>
        public List<string> FilteredParameters { get; set;  }
        public ParameterSetExtViewModel SettingsValues { get=> _settingsValues; }

        /// <summary>
        /// Builds the breadcrumb; for an ItemName of "Example" it returns "Home &gt; Configuration
        /// &gt; Connected Systems Extensions &gt; Example".
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration > Connected Systems Extensions");
            sb.Append(" > ");
            sb.Append(this.ItemName);
            return sb.ToString();
        }
        public MTObservableCollection<SettingVariable> SettingsVariables { get => _settingsVariables; }
        public string ExtensionID { get => _extensionID; }

        /// <summary>
        /// Fixed by the constructor; it gates reading and writing the extension status and the
        /// extra "_IsEnabled" variable.
        /// </summary>
        bool _isSupportExtEnabledFunctionality;
        public bool IsSupportExtEnabledFunctionality { get { return _isSupportExtEnabledFunctionality; } }

        /// <summary>
        /// Only hides the enabled checkbox; Save still writes the status whenever the extension
        /// supports it.
        /// </summary>
        public bool EnforseHideEnable { get; set; }
        bool _isExtEnabled;
        public bool IsExtEnabled
        {
            get=> _isExtEnabled;
            set {
                _isExtEnabled = value;
                // An empty property name raises change notification for every property, so
                // visibility and command states bound to the flag refresh too.
                Notify("");
            }
        }
        /// <summary>
        /// Visible only when the extension supports enabling and the checkbox is not forcibly
        /// hidden.
        /// </summary>
        public Visibility IsExtEnabledVisiblilty
        {
            get => !_isSupportExtEnabledFunctionality || EnforseHideEnable  ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Enabled state as last loaded by FillSettings; Save and CanShowCancelCommand compare the
        /// current flag against it.
        /// </summary>
        private bool _initialisExtEnabled;
        /// <summary>
        /// Second half of the help sentence whose first half is HelpSiteLinkText; it is shown only
        /// where LinksSectionVisibility is Visible.
        /// </summary>
        public string HelpSiteLinkTextTail
        {
            get {
                var lnkText = "this article.";
                if (ExtensionID == "PM.Ext.ExchangeOnPrem")
                    lnkText = "KB article KB20170323-1.";
                return lnkText;
            }
        }

        /// <summary>
        /// Returns an empty string for every extension except Utils and ExchangeOnPrem, the same
        /// two that make the links section visible.
        /// </summary>
        public string HelpSiteLinkText
        {
            get
            {
                string helpLink = string.Empty;
                if (ExtensionID == "PM.Ext.Utils")
                {
                    helpLink = "For more information on connecting to Microsoft SQL Server or Oracle see ";
                }
                else if (ExtensionID == "PM.Ext.ExchangeOnPrem")
                {
                    helpLink = "For information on troubleshooting the connecting to On-premises Microsoft Exchange see ";
                }
                return helpLink;
            }
        }

        /// <summary>
        /// Maps the extension ID to its help article with a case-sensitive switch; an unknown ID
        /// yields an empty string.
        /// </summary>
        public override string GetHelpUrl()
        {
            string url = string.Empty;
            switch (ExtensionID)
            {
                case "PM.Ext.AD":
                    url = "https://support.example/hc/en-us/articles/360022539151";
                    break;
                case "PM.Ext.ADLDS":
                    url = "https://support.example/hc/en-us/articles/360031270012";
                    break;
                case "PM.Ext.ExchangeOnPrem":
                    url = "https://support.example/hc/en-us/articles/360022630691";
                    break;
                case "PM.Ext.LyncOnPerm":
                    url = "https://support.example/hc/en-us/articles/360022442952";
                    break;
                case "PM.Ext.MSHybrid":
                    url = "https://support.example/hc/en-us/articles/360023241831";
                    break;
                case "Office365Ext":
                    url = "https://support.example/hc/en-us/articles/360022433232";
                    break;
                case "PM.Ext.Utils":
                    url = "https://support.example/hc/en-us/articles/360022813411";
                    break;
                case GuardianExtension:
                    url = "https://support.example/hc/en-us/articles/360050675791";
                    break;
                case OktaExtension:
                    url = "https://support.example/hc/en-us/articles/4421451181709";
                    break;
                case "GSuiteExt":
                    url = "https://support.example/hc/en-us/articles/4421414968973";
                    break;
            };
            return url;
        }

        public ICommand GoLink
        {
            // A new command object is built on every read and can always execute; the URL is
            // opened through the shell by Process.Start.
            get { return new RCommand((() =>
            {
                var linkURL = "https://support.example/hc/en-us/articles/360015491152";
                if (ExtensionID == "PM.Ext.Utils")
                {
                    linkURL = "https://support.example/hc/en-us/articles/360015491152";
                }
                else if (ExtensionID == "PM.Ext.ExchangeOnPrem")
                {
                    linkURL = "https://support.example/hc/en-us/articles/360001506271";
                }
                System.Diagnostics.Process.Start(linkURL);
            }), (() => { return true; })); }
        }


        public Visibility LinksSectionVisibility
        {
            get
            {
                Visibility res = System.Windows.Visibility.Collapsed;
                if (this.ExtensionID == "PM.Ext.Utils" || this.ExtensionID == "PM.Ext.ExchangeOnPrem")
                    res = System.Windows.Visibility.Visible;
                return res;
            }
        }

        /// <summary>
        /// Token variables are shown only while the parent view model is in design mode; a null
        /// ParentVM keeps them collapsed.
        /// </summary>
        public Visibility IsTokensVisiblilty
        {
            get {
                Visibility res = System.Windows.Visibility.Collapsed;
                if (ParentVM != null && ParentVM.DesignMode)
                    res = System.Windows.Visibility.Visible;
                return res;
            }
        }


        public bool IsCheckSettingsEnabled()
        {
            return _parentSettingContrainer.IsExtSupportCheckSettings(this._extensionID);
        }
        /// <summary>
        /// With silent false, the user may see the rebuild-session notice and later a success box;
        /// silent callers skip both. The notice's answer is stored only when its check box is
        /// ticked, and saving continues after it either way.
        /// </summary>
        public void Save(bool silent = false)
        {
            if (!silent && DoNotShowStatus.Get(Properties.Resources.RebuildSessionMessage).MbResult != MessageBoxResult.OK)
            {
                bool IsChecked;
                MessageBoxResult mbResult = CommonUI.Dialogs.FlatMessageBoxViewModel.ShowChecked(this.ParentVM.Hwnd,
                    MessageBoxType.Question, Properties.Resources.MessageBoxCaption, Properties.Resources.RebuildSessionMessage, out IsChecked);
                if (IsChecked)
                {
                    DoNotShowStatus.Set(Properties.Resources.RebuildSessionMessage, new Status() { IsChecked = IsChecked, MbResult = mbResult });
                }
            }
            // Set only when ExchangeOnPrem goes from disabled to enabled in this session inside a
            // ConfigWindow; it then replaces the success box with a settings check at the end.
            var needtoRestart = false;
            if (_isSupportExtEnabledFunctionality)
            {
                // The status is written before the parameters, so it is stored even if the
                // parameter save that follows returns false.
                _parentSettingContrainer.ParentVM.CommunicationManager.SetExtStatus(this._extensionID, _isExtEnabled);
                if (_initialisExtEnabled != _isExtEnabled && _isExtEnabled && _extensionID == "PM.Ext.ExchangeOnPrem" && RootNode.GetRootNode().ParentVM != null && RootNode.GetRootNode().ParentVM.Hwnd is ConfigWindow)
                    needtoRestart = true;
            }
            var paramsToSave = this._settingsValues.GetParams(true);
            if (paramsToSave.Count == 0) /// If no parameters - mark as 'Saved'
            {
                // With nothing to send, the page is still reloaded so the baseline and enabled
                // state match what is stored.
                if (!silent && !needtoRestart)
                    CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
                FillSettings();
            }
            else
            {
                var lstValues = new List<ExtSetVal>();
                foreach (var param in paramsToSave)
                {
                    // Values are trimmed and null becomes an empty string, so every ID is sent;
                    // for example "  srv01 " is stored as "srv01".
                    var val = param.Value;
                    if (val != null)
                        val = val.Trim();
                    lstValues.Add(new ExtSetVal() { Id = param.ParamName, Val = val ?? string.Empty });
                }
                if (lstValues.Count > 0)
                {
                    // When the save returns false no dialog is shown and no reload happens, so the
                    // user's edits stay on the page.
                    if (_parentSettingContrainer.ParentVM.CommunicationManager.SaveExtSettings(_extensionID, lstValues))
                    {
                        if (!silent && !needtoRestart)
                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
                        FillSettings();
                        // Both cached root-node states are cleared after any successful save,
                        // whatever this item's extension is.
                        RootNode.ExtStateLoadedAD = null;
                        RootNode.ExtStateLoadedOffice = null;
                    }
                }
            }
            if (needtoRestart)
            {
                // Pressing [Check Settings] button over Exchange tab
                RootNode.GetRootNode().ParentVM.CheckSettingsCommand.Execute(null);
            }
        }

        /// <summary>
        /// Writes the same status and values as Save but without dialogs, trimming, the Exchange
        /// restart check or FillSettings, so the edited values and the old baseline remain in
        /// place.
        /// </summary>
        public void SaveWithoutReload()
        {
            if (_isSupportExtEnabledFunctionality)
            {
                _parentSettingContrainer.ParentVM.CommunicationManager.SetExtStatus(this._extensionID, _isExtEnabled);
            }
            var paramsToSave = this._settingsValues.GetParams(true);
            if (paramsToSave.Count != 0)
            {
                var lstValues = new List<ExtSetVal>();
                foreach (var param in paramsToSave)
                {
                    lstValues.Add(new ExtSetVal() { Id = param.ParamName, Val = param.Value ?? "" });
                }
                if (lstValues.Count > 0)
                {
                    _parentSettingContrainer.ParentVM.CommunicationManager.SaveExtSettings(_extensionID, lstValues);
                }
            }
        }

        /// <summary>
        /// Writes only the parameter values; the enabled status is not sent and the save result is
        /// ignored.
        /// </summary>
        public void SilentSave()
        {
            var paramsToSave = this._settingsValues.GetParams(true);
            if (paramsToSave.Count != 0)
            {
                var lstValues = new List<ExtSetVal>();
                foreach (var param in paramsToSave)
                {
                    lstValues.Add(new ExtSetVal() { Id = param.ParamName, Val = param.Value ?? "" });
                }
                if (lstValues.Count > 0)
                {
                    _parentSettingContrainer.ParentVM.CommunicationManager.SaveExtSettings(_extensionID, lstValues);
                }
            }
        }

        /// <summary>
        /// Disabled while a background check started from this item is running, or when the
        /// container reports no check support for the extension.
        /// </summary>
        public bool TestCommandEnabled()
        {
            return IsCheckSettingsEnabled() && !IsBusy;
        }
        /// <summary>
        /// Saves silently first, on the calling thread, so the background check tests the values
        /// just entered rather than older stored ones.
        /// </summary>
        public ICommand TestCommand
        {
            get { return new RCommand((() =>
            {
                try
                {
                    Save(true);
                    ExtResult rslt = null;

                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        // IsBusy is raised inside the task and cleared in the continuation, which
                        // keeps TestCommandEnabled false while the check runs.
                        IsBusy = true;
                        rslt = _parentSettingContrainer.ParentVM.CommunicationManager.CheckSettings(_extensionID, String.Empty);
                    }).ContinueWith(x =>
                    {
                            IsBusy = false;
                            // On a fault rslt stays null, so only this warning is shown and the
                            // result branch below is skipped.
                            if (x.IsFaulted)
                            {
                                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                            }
                            if (rslt != null)
                            {
                                if (rslt.Result)
                                {
                                    CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption,
                                        Properties.Resources.CheckSettings_Success);
                                }
                                else
                                {

                                    // The MFA test runs on the formatted message; matching
                                    // Office365Ext errors open the MFA dialog instead of a plain
                                    // warning.
                                    var msg = string.Format(PolicyManagerUI.Properties.Resources.CheckSettings_Error, rslt.Details);
                                    if (this._extensionID == "Office365Ext" && O365CredentialHelper.IsMfaError(msg))
                                    {
                                        O365AccountConfigureWizardViewModel.ShowMfaError(this.ParentVM.Hwnd, this.ParentVM.Hwnd, rslt.Details);
                                    }
                                    else
                                        CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, msg);

                                }
                            }
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                }
                catch (Exception ex)
                {
                    // Catches only failures raised synchronously by Save or while starting the
                    // task; background errors arrive through x.IsFaulted instead.
                    CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, ex.Message);
                }
            }), (() => { return TestCommandEnabled(); })); }
        }

        /// <summary>
        /// Runs the extension's check with the "PurgeADCache" option synchronously on the calling
        /// thread. The returned result is not inspected, so the success message appears whenever
        /// the call does not throw.
        /// </summary>
        public void ClearADCacheCommand()
        {
            try
            {
                _parentSettingContrainer.ParentVM.CommunicationManager.CheckSettings(_extensionID, "PurgeADCache");
                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption,
                        Properties.Resources.Command_DNCachecleared);
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, (msg));
            }


        }

        /// <summary>
        /// The options string selects the operation; blank means a plain settings check and clears
        /// the parent's warning text. Unsaved edits are saved first only when the user answers Yes.
        /// The notify and license options ask for confirmation and return on any other answer.
        /// </summary>
        public void CheckSettings(string options = "", bool runCheckWarrnings = false)
        {
            if (string.IsNullOrWhiteSpace(options))
            {
                ParentVM.WarningString = string.Empty;
            }
            try
            {
                if(CanShowCancelCommand())
                {
                    if(CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.SaveChangesBeforeRunRule) == MessageBoxResult.Yes)
                    {
                        Save(true);
                    }
                }
                if (!string.IsNullOrWhiteSpace(options) && options == "NotifyDaltatorCommand")
                {
                    var resnotify = CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, (Properties.Resources.CheckSettings_NotifySendSettings));
                    if (resnotify != MessageBoxResult.Yes)
                        return;
                }
                else if (String.Equals(options, "UpdateLicense", StringComparison.OrdinalIgnoreCase))
                {
                    var resnotify = CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, (Properties.Resources.Command_UpdateLicense_Question));
                    if (resnotify != MessageBoxResult.Yes)
                        return;
                }
                ExtResult rslt = null;

                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // This path uses the parent view model's busy flag, unlike TestCommand, which
                    // uses the item's own IsBusy.
                    _parentSettingContrainer.ParentVM.IsBusy = true;
                    rslt = _parentSettingContrainer.ParentVM.CommunicationManager.CheckSettings(_extensionID, options);
                    // A successful AD check with empty details can still become a failure. If
                    // CheckWarrnings returns text such as "WARNING: low quota", the result turns
                    // into Result false with Details "low quota" and is shown through the error
                    // branch.
                    if (runCheckWarrnings)
                    {
                        if (rslt != null && rslt.Result == true && _extensionID == "PM.Ext.AD")
                        {
                            if (string.IsNullOrWhiteSpace(rslt.Details))
                            {
                                var warrnings = _parentSettingContrainer.ParentVM.CommunicationManager.CheckWarrnings();
                                if (!string.IsNullOrWhiteSpace(warrnings))
                                {
                                    if (warrnings.StartsWith("WARNING: "))
                                    {
                                        // Replace removes every occurrence of the prefix, not only
                                        // the leading one, once the text starts with it.
                                        warrnings = warrnings.Replace("WARNING: ", "");
                                    }
                                    rslt = new ExtResult() { Result = false, Details = warrnings };
                                }
                            }
                        }
                    }
                }).ContinueWith(x =>
                {
                    _parentSettingContrainer.ParentVM.IsBusy = false;
                    if (x.IsFaulted)
                    {
                        var errMsg = x.Exception.GetBaseException().Message;
                        if (errMsg.StartsWith("WARNING: "))
                        {
                            errMsg = errMsg.Replace("WARNING: ", "");
                        }
                        CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, (errMsg));
                    }
                    if (rslt != null)
                    {
                        if (rslt.Result)
                        {
                            var msg = Properties.Resources.CheckSettings_Success;
                            // For UpdateLicense the heavy-parameter content cache is purged and
                            // the details go to the license result dialog instead of a success
                            // box.
                            if (!string.IsNullOrWhiteSpace(options) && options == "UpdateLicense")
                            {
                                ParameterExtViewModel.PurgeHeavyParametersContentCashe();
                                Dialogs.LicenseCacheUpdateResult.LicenseCacheUpdateResultDlgViewModel.Show(this.ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, rslt.Details);                                
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(options) && options == "NotifyDaltatorCommand")
                                    msg = Properties.Resources.CheckSettings_SuccessNotify;
                                if (!string.IsNullOrWhiteSpace(options) && options == "EnableAuditLogOperation")
                                    msg = "The admin audit log configuration change you specified could take up to 60 minutes to take effect.";
                                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, msg);
                            }
                        }
                        else
                        {
                            
                            var msg = string.Format(PolicyManagerUI.Properties.Resources.CheckSettings_Error, rslt.Details);
                            if (this._extensionID == "Office365Ext" && O365CredentialHelper.IsMfaError(msg))
                            {
                                O365AccountConfigureWizardViewModel.ShowMfaError(this.ParentVM.Hwnd, this.ParentVM.Hwnd, rslt.Details);
                            }
                            else {
                                // For EnableAuditLogOperation the raw details are shown without
                                // the CheckSettings_Error template.
                                if (!string.IsNullOrWhiteSpace(options) && options == "EnableAuditLogOperation")
                                {
                                    msg = rslt.Details;
                                }
                                if (msg.StartsWith("WARNING: "))
                                {
                                    msg = msg.Replace("WARNING: ", "");
                                }

                                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, ( msg));
                            }
                        }
                        // The page reloads only when a result came back; a faulted run leaves the
                        // current values untouched.
                        FillSettings();
                    }
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                if(msg.StartsWith("WARNING: "))
                {
                    msg = msg.Replace("WARNING: ", "");
                }
                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, (msg));
            }
        }

        /// <summary>
        /// Virtual so a derived item can supply stored values from elsewhere; FillSettings is its
        /// only caller here.
        /// </summary>
        protected virtual List<ExtSetVal> GetExtSettingsValues()
        {
            return _parentSettingContrainer.ParentVM.CommunicationManager.GetExtSettings(this._extensionID);
        }

        /// <summary>
        /// Reads the enabled status and stores it as the baseline, then fetches stored values. It
        /// builds one parameter per unfiltered definition, replaces the parameter set and variable
        /// list, and clears the change-detection baseline. Any change in progress is discarded.
        /// </summary>
        public void FillSettings()
        {
            if (_isSupportExtEnabledFunctionality)
            {
                _isExtEnabled = _parentSettingContrainer.ParentVM.CommunicationManager.GetExtStatus(this._extensionID);
                _initialisExtEnabled = _isExtEnabled;
            }
            List<ExtSetVal> values = GetExtSettingsValues();
            List<ParameterExtViewModel> paralist = new List<ParameterExtViewModel>();

            var paralistTitles = new List<ParameterExtViewModel>();

            foreach (var set in _listSettingDef)
            {
                // Filtered IDs get no parameter and no variable, and any stored value for them is
                // left unchanged by later saves.
                if (FilteredParameters != null && FilteredParameters.Contains(set.Id))
                    continue;
                /// Get paramter type
                Type SettType = System.Type.GetType(string.IsNullOrWhiteSpace(set.Syntax) ? "System.String" : set.Syntax);

                // These two types live outside the assemblies Type.GetType searches for a plain
                // name, so any syntax text containing their names is mapped directly.
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                {
                    SettType = typeof(System.Management.Automation.PSCredential);
                }
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                {
                    SettType = typeof(System.Management.Automation.SwitchParameter);
                }

                var par = new ParameterExtViewModel(new MyCommandParameterInfo(null) { Name = set.Id, IsMandatory = set.Mandatory, ParameterType = SettType ?? typeof(string), Attributes=new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues=set.PossibleValues,
                    ExtendedPossibleValues=set.ExtendedPossibleValues, SelectAnyPV = set.SelectAnyPV }, string.Empty, new PoShParameter() { Label = set.Name,ValuePicker=set.ValuePicker,ValuePickerOptions=set.ValuePickerOptions,AltValuePicker=set.AltValuePicker,AltValuePickerOptions=set.AltValuePickerOptions, Name = set.Id, PossibleValues = set.PossibleValues, ExtendedPossibleValues = set.ExtendedPossibleValues, SelectAnyPV = set.SelectAnyPV, TopLabel = set.TopLabel, BottomLabel = set.BottomLabel, GroupName = set.GroupName, IsGroupExpanded = set.IsGroupExpanded },false);
                // Each parameter gets the parent window for its pickers and a back-reference to
                // this item, through which picker changes reach PickerValueChanged.
                par.Hwnd = this._parentSettingContrainer.ParentVM.Hwnd;
                par.DisableQuote = true;

                par.RefExtSettings = this;
                var parTitles = new ParameterExtViewModel(new MyCommandParameterInfo(null) { Name = set.Id, IsMandatory = set.Mandatory, ParameterType = SettType ?? typeof(string), Attributes=new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues=set.PossibleValues,
                    ExtendedPossibleValues=set.ExtendedPossibleValues, SelectAnyPV = set.SelectAnyPV }, string.Empty, new PoShParameter() { Label = set.Name,ValuePicker=set.ValuePicker,ValuePickerOptions=set.ValuePickerOptions,AltValuePicker=set.AltValuePicker,AltValuePickerOptions=set.AltValuePickerOptions,Name = set.Id, PossibleValues = set.PossibleValues, ExtendedPossibleValues = set.ExtendedPossibleValues, SelectAnyPV = set.SelectAnyPV, TopLabel = set.TopLabel, BottomLabel = set.BottomLabel, GroupName = set.GroupName, IsGroupExpanded = set.IsGroupExpanded }, false);
                parTitles.Hwnd = this._parentSettingContrainer.ParentVM.Hwnd;
                parTitles.DisableQuote = true;
                parTitles.RefExtSettings = this;

                // Stored values are matched by exact, case-sensitive ID; a definition with no
                // stored value keeps whatever initial value the view model constructor set.
                var savedVal = values.Find(z => z.Id == set.Id);
                if (savedVal != null)
                {
                    par.InitValue = (savedVal.Val ?? "");
                    parTitles.InitValue = par.InitValue;
                }

                paralist.Add(par);
                paralistTitles.Add(parTitles);
            }
            // A new parameter set is created, and only it has PickerValueChanged attached; the
            // previous set is no longer referenced by this item.
            _settingsValues = new ParameterSetExtViewModel(string.Empty, paralist );
            _settingsValues.PickerValueChangedEvent += PickerValueChanged;
            _initialSettingsParam = null;

            _settingsVariables = new MTObservableCollection<SettingVariable>();
            if (_isSupportExtEnabledFunctionality)
            {
                // The enabled variable is named from the extension, for example "$X_IsEnabled"
                // when VarNameFromExt returns "X"; parameter variables are "$" plus the parameter
                // name.
                _settingsVariables.Add(new SettingVariable() { Name = Cyverex.PolicyManagerUI.Properties.Resources.ExSettings_EnabledCheckboxName, Variable = string.Format("${0}_IsEnabled", CmdLetsUI.CPSHost.VarNameFromExt(_extensionID)) });
            }
            foreach (var item in paralist)
            {
                _settingsVariables.Add(new SettingVariable() { Name = item.Label, Variable = string.Format("${0}", item.Name) });
            }

            this.Notify("");
        }

        public string Title
        {
            get
            {
                return string.Format("Configure {0}", ItemName);
            }
        }

        /// <summary>
        /// Virtual entry point for picker changes, attached in FillSettings; derived items can
        /// replace the hard-coded reactions.
        /// </summary>
        public virtual void PickerValueChanged(object sender, PickerValueInformArgs e)
        {
            HardcodeChangesForPickerBehaviour(e.ParamName, e.ParamValue);
        }
        protected bool UpdateParameterValue(string name, string paramVal, string defaultValue, bool enforceInit=false)
        {
            var res = false;
            if (_settingsValues != null && _settingsValues.Parameters != null)
            {
                foreach (var par in _settingsValues.Parameters)
                {
                    if (par.Parameter != null && string.Compare(name, par.Parameter.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (par.Value != null && string.CompareOrdinal((string)par.Value, defaultValue) == 0
                            || string.IsNullOrWhiteSpace(par.Value as string))
                        {
                            par.Value = paramVal;
                            if (enforceInit)
                                par.InitValue = paramVal;
                            res = true;
                            break;
                        }
                    }
                }
            }
            this.Notify("");
            return res;
        }
        public bool IsInitialConfigurationMode{get;set;}
        /// <summary>
        /// Turns a dotted domain into DC components, for example "corp.example.com" into
        /// "DC=corp,DC=example,DC=com"; a blank input gives an empty string.
        /// </summary>
        private static string GetDomainDN(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return string.Empty;
            List<string> lst = domain.Split(new char[] { '.' }).ToList();
            for (int i = 0; i < lst.Count; i++)
            {
                lst[i] = "DC=" + lst[i];
            }
            return string.Join(",", lst);
        }
        /// <summary>
        /// Keeps only DC components of a DN, for example "CN=Users,DC=corp,DC=example" gives
        /// "DC=corp,DC=example". Null or blank input is returned unchanged, and a DN without DC
        /// parts gives an empty string.
        /// </summary>
        public static string GetDomainFromDN(string strIn)
        {
            if (!string.IsNullOrWhiteSpace(strIn))
            {
                // Escaped commas are swapped for a placeholder so the split does not cut inside a
                // value, then restored at the end; a component preceded by a space, as in ",
                // DC=x", does not match the prefix and is dropped.
                string[] domainparts = strIn.Replace("\\,","^%*@~").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> lst = new List<string>();
                foreach (string part in domainparts)
                {
                    if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        lst.Add(part);
                }
                return string.Join(",", lst).Replace("^%*@~","\\,");
            }
            return strIn;
        }



        /// <summary>
        /// Only Office365Ext gets initial values: the local mailbox language and time zone are
        /// written straight to the store through the root node's communication manager. This item's
        /// displayed values are not reloaded.
        /// </summary>
        public void SetInitialHardcodedValues()
        {
            List<ExtSetVal> lstValues = new List<ExtSetVal>();
            if (this._extensionID == "Office365Ext")
            {
                var lang = GetLanguageAndTimeZone();
                if (!string.IsNullOrWhiteSpace(lang.Key))
                {
                    lstValues.Add(new ExtSetVal() { Id = "Office365_MailboxLanguage", Val = lang.Key });
                }
                if (!string.IsNullOrWhiteSpace(lang.Value))
                {
                    lstValues.Add(new ExtSetVal() { Id = "Office365_TimeZone", Val = lang.Value });
                }
            }
            if (lstValues.Count > 0)
            {
                RootNode.GetRootNode().CommunicationManager.SaveExtSettings(this._extensionID, lstValues);
            }
        }
        /// <summary>
        /// Runs Get-WinSystemLocale and Get-TimeZone in a fresh default runspace and returns the
        /// locale as Key and the time zone ID as Value. Each value falls back to "en-US" or
        /// "Eastern Standard Time" when its command yields nothing or a non-string. Exceptions are
        /// logged and not rethrown, so a failure in the first command skips the second.
        /// </summary>
        public static KeyValuePair<string, string> GetLanguageAndTimeZone()
        {
            string lang = "en-US";
            string timeZone = "Eastern Standard Time";

            Runspace rs = null;
            PowerShell ps = PowerShell.Create();
            try
            {
                rs = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                rs.Open();
                RunspaceInvoke invocation = new RunspaceInvoke(rs);

                var result = invocation.Invoke("(Get-WinSystemLocale).Name");

                if (result != null && result.Count > 0)
                {
                    if (result[0].BaseObject is string)
                        lang = (string)result[0].BaseObject;
                }
                result = invocation.Invoke("(Get-TimeZone).Id");
                if (result != null && result.Count > 0)
                {
                    if (result[0].BaseObject is string)
                        timeZone = (string)result[0].BaseObject;
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "GetLanguageAndTimeZone>>");
                if (ps.Streams != null && ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                {
                    if (ps.Streams != null && ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                    {
                        foreach (var err in ps.Streams.Error)
                        {
                            if (err.ErrorDetails != null && err.ErrorDetails.Message != null)
                            {
                                PM.GetLog().Error(err.ErrorDetails.Message);
                            }
                        }
                    }
                }
            }
            // The runspace is closed after the try/catch, so it is released on both the success
            // and the logged-failure path.
            if (rs != null)
            {
                rs.Close();
                rs.Dispose();
            }
            return new KeyValuePair<string, string>(lang, timeZone);
        }

        private const string GuardianExtension = "GuardianExt";
        private const string OktaExtension = "OktaExt";

        /// <summary>
        /// The picker value "RegisterApp" saves silently, then runs the "RegisterApp" check against
        /// "Office365Ext" on a background task, whatever this item's ID is. Any failure text or
        /// exception is collected into error, shown afterwards on the UI thread, and followed by a
        /// reload. Other values only adjust dependent fields.
        /// </summary>
        private void HardcodeChangesForPickerBehaviour(string param, string paramValue)
        {
            if (paramValue == "RegisterApp")
            {
                Save(true);
                var cm = CommunicationMgr.GetCommunicationManager(true);
                string error = null;
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    IsBusy = true;
                    try
                    {
                        var res = cm.CheckSettings("Office365Ext", "RegisterApp");
                        if (res != null && res.Result == false)
                        {
                            error = res.Details;
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.ToString();
                    }
                }).ContinueWith(x =>
                {
                    if (error != null)
                    {
                        if (O365CredentialHelper.IsMfaError(error))
                            O365AccountConfigureWizardViewModel.ShowMfaError(this.ParentVM.Hwnd, this.ParentVM.Hwnd, error);
                        else
                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, error);
                    }
                    FillSettings();
                    IsBusy = false;
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());


            }
            else if (!string.IsNullOrWhiteSpace(param) && !string.IsNullOrWhiteSpace(paramValue))
            {
                if (this._extensionID == "Office365Ext" && string.Compare(param, "Office365_Credentials", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (paramValue.Contains("@"))
                    {
                        var strarr = paramValue.Split(new[] { '@' });
                        if (strarr.Length == 2)
                        {
                            var newdomain = strarr[1];
                            if (!string.IsNullOrWhiteSpace(newdomain))
                            {
                                newdomain = string.Format("@{0}", newdomain);
                                // The UPN suffix follows the credential's domain only while it is
                                // still blank or the template default, so a custom suffix is never
                                // overwritten.
                                UpdateParameterValue("Office365_UNPSuffix", newdomain, "@domain.onmicrosoft.com");
                            }
                        }
                    }

                }
                if (this._extensionID == "PM.Ext.AD")
                {
                    if (string.Compare(param, "AD_ManagedDomains", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Changing the managed domains only refreshes the Save and Cancel command
                        // bindings so their enabled state is re-evaluated.
                        this.Update();
                    }
                }
            }
        }
        /// <summary>
        /// FillSettings runs immediately, so the container's ParentVM and its communication manager
        /// must already be usable when an item is created.
        /// </summary>
        public ExtSettingsItem(ExtensionsConfigContrainer parentSettingContrainer,
            string extensionID, string extensionName, List<PoShSetting> listSettingDef, bool isSupportExtEnabledFunctionality, string version)
        {
            _isSupportExtEnabledFunctionality = isSupportExtEnabledFunctionality;
            _version = version;
            _extensionID = extensionID;
            _extensionName = extensionName;
            _parentSettingContrainer = parentSettingContrainer;
            _listSettingDef = listSettingDef;
            this.ItemName = _extensionName;
            ParentVM = parentSettingContrainer.ParentVM;
            FillSettings();
        }
        string _version = null;
        /// <summary>
        /// Empty when no version was supplied, otherwise for example "Version: 2.1".
        /// </summary>
        public string VersionString { get {
                if (!string.IsNullOrWhiteSpace(_version))
                {
                    return string.Format("Version: {0}", _version);
                }
                return string.Empty;
            } }

        /// <summary>
        /// Checks run in order: Guardian and Okta ignoring case, then the cloud list, then the
        /// on-prem list or any ID containing "OnPrem" (case-sensitive), otherwise "Settings".
        /// "PM.Ext.SomethingOnPrem", for example, gets the on-prem icon.
        /// </summary>
        public override string GetIconName()
        {
            if (string.Compare(GuardianExtension, _extensionID, StringComparison.OrdinalIgnoreCase) == 0)
                return "Guardian16hp";
            if (string.Compare(OktaExtension, _extensionID, StringComparison.OrdinalIgnoreCase) == 0)
                return "Okta32hp";
            if (CloudExtensions.Contains(_extensionID))
                return "CloudStorageGear16hp";
            if (OnPremExtensions.Contains(_extensionID) || _extensionID.IndexOf("OnPrem") != -1)    
                return "OfficeBlockLargeGear16hp";
            return "Settings";
        }
        /// <summary>
        /// Uses only exact list membership and the Guardian check; OktaExt, being in the on-prem
        /// list, gets the on-prem large icon here.
        /// </summary>
        public override string GetBigIconName()
        {
            if (string.Compare(GuardianExtension, _extensionID, StringComparison.OrdinalIgnoreCase) == 0)
                return "Guardian64hp";
            if (CloudExtensions.Contains(_extensionID))
                return "CloudStorageGear64hp";
            if (OnPremExtensions.Contains(_extensionID))
                return "OfficeBlockLargeGear64hp";
            return "Settings";
        }
        void Update()
        {
            // SaveCommand and CancelCommand build a new RCommand on each read, so notifying their
            // names makes the view fetch fresh commands and re-query CanExecute.
            this.Notify("SaveCommand");
            this.Notify("CancelCommand");
        }
        /// <summary>
        /// Save is offered exactly when there are changes to discard, so both buttons share one
        /// rule.
        /// </summary>
        public bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }
        public ICommand SaveCommand
        {
            get 
            {
                // After saving, the parent's warning text is cleared and warnings are recomputed
                // so the page reflects the stored configuration.
                return new RCommand((() =>
                {
                    Save();
                    // Update warrnings
                    if (ParentVM != null)
                    {
                        ParentVM.WarningString = string.Empty;
                        ParentVM.Notify("");
                        ParentVM.CheckWarrnings();
                    }
                }), (() => 
                { return CanShowSaveCommand(); })); 
            }
        }

        /// <summary>
        /// A null list on either side counts as equal, meaning no change. Otherwise both lists are
        /// serialized and compared ordinally, so parameter order and every serialized field take
        /// part.
        /// </summary>
        protected bool SettingsAreEqual(List<CmdLetParamsInfo> rule1, List<CmdLetParamsInfo> rule2)
        {
            if (rule1 == null || rule2 == null)
                return true;
            var jsonstring = Cyverex.PolicyManagerUI.Utils.ObjectCopier.Serialize(rule1);
            var initialValue = Cyverex.PolicyManagerUI.Utils.ObjectCopier.Serialize(rule2);

            return string.Compare(jsonstring, initialValue, StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// Returns false until the parameter set reports initialization, even if the enabled flag
        /// changed. The first call after a reload captures the baseline from current values, so
        /// that call can report only an enabled-flag change.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            var hasChanges = false;
            if (_isSupportExtEnabledFunctionality)
            {
                hasChanges = !(_initialisExtEnabled == _isExtEnabled);
            }
            if (!_settingsValues.WasInitialized)
                return false;
            var settings = _settingsValues.GetParams(true);
            if (_initialSettingsParam == null)
            {
                _initialSettingsParam = _settingsValues.GetParams(true);
            }
            return (!SettingsAreEqual(_initialSettingsParam, settings)) | hasChanges;
        }



        public ICommand CancelCommand
        {
            get { 
               
                // Its enabled state follows CanShowCancelCommand, the same rule SaveCommand uses.
                return new RCommand((() =>
                {
                }), (() => 
                { return CanShowCancelCommand(); })); 
            }
        }
    }
}
