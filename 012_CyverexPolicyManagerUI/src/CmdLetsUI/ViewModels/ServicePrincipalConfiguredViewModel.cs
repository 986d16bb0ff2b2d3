/*
 * Backs a settings parameter whose string Value records whether a service principal is configured,
 * turning that value into status labels and a command that runs the configuration. The command
 * opens a certificate dialog filled from the sibling certificate parameter and collects the
 * dialog's chosen settings from its change notifications. It then signs in on a background task,
 * stores the settings and token in this view model's notifying properties, and saves and reloads
 * the extension node on a second background task. The root busy flag and the wizard's module-busy
 * flag are raised and lowered in pairs around each stage. Outside the initial wizard, a follow-up
 * settings check is offered at the end.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using Cyverex.PolicyManagerUI.CmdLetsUI.Extensions;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;
using Ionic.Zip;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class ServicePrincipalConfiguredViewModel : INotifyPropertyChanged
    {
        public ServicePrincipalConfiguredViewModel(ParameterExtViewModel parentVm)
        {
            ParentVm = parentVm;
        }

        public ParameterExtViewModel ParentVm { get; set; }
        /// <summary>
        /// Only a case-insensitive match with "True" counts as configured; null, empty or any other
        /// text such as "yes" gives the not-configured status.
        /// </summary>
        public string ConfigurationStatus => StringComparer.OrdinalIgnoreCase.Equals(bool.TrueString, Value) ? Properties.Resources.StatusServicePrincipalConfigured : Properties.Resources.StatusServicePrincipalNotConfigured;
        public string ConfigurationStatusBottomLabel => StringComparer.OrdinalIgnoreCase.Equals(bool.TrueString, Value) ? Properties.Resources.BottomLabelServicePrincipalConfiguredYes : Properties.Resources.BottomLabelServicePrincipalConfiguredNo;

        private string value;
        public string Value
        {
            get => value;
            set
            {
                // The field is stored at once on the calling thread, while notifications go
                // through RunInUIThread; the trailing empty name tells bindings that every
                // property may have changed, and naming the command makes bindings read its getter
                // again.
                this.value = value;
                RunInUIThread.RunIt(() =>
                {
                    OnNotifyPropertyChanged("Value");
                    OnNotifyPropertyChanged("ConfigurationStatus");
                    OnNotifyPropertyChanged("ConfigurationStatusBottomLabel");
                    OnNotifyPropertyChanged("ConfigureServicePrincipalCommand");
                    OnNotifyPropertyChanged("");
                });
            }
        }

        public ICommand ConfigureServicePrincipalCommand
        {
            get
            {
                // A new command object is built on each read of this getter, and its can-execute
                // delegate always returns true.
                return new RCommand(delegate
                {
                    RootNode rootNode = RootNode.GetRootNode();
                    ConfigWindowViewModel rootVm = rootNode.ParentVM;
                    // Every exit path below (cancel, sign-in error, save error, success) must
                    // clear this busy state and the wizard flag again.
                    rootVm.IsBusy = true;
                    EnableDisableWizard(true);

                    // Either lookup may return null, which is why the dialog arguments use
                    // null-conditional access.
                    ParameterExtViewModel isSsCert = rootNode.FindExtParameter(AllExts.Microsoft365, "Office365_IsSSCert");
                    ParameterExtViewModel certBlob = rootNode.FindExtParameter(AllExts.Microsoft365, "Office365_CertBlob");

                    var dialog = new ConfigureServicePrincipalCertificateDialog();
                    dialog.Owner = rootVm.Hwnd;
                    // The self-signed argument is true unless the flag's text is "False" in any
                    // case, so a missing parameter or a null value counts as self-signed.
                    var vm = new ConfigureServicePrincipalCertificateViewModel(certBlob?.ServicePrincipalViewModel?.CertificateData?.DisplayValue, certBlob?.ServicePrincipalViewModel?.CertificateData?.Expires, !StringComparer.OrdinalIgnoreCase.Equals(isSsCert?.Value?.ToString(), bool.FalseString), ParentVm.ValuePickerOption);
                    vm.Hwnd = dialog;
                    // These locals change only when the dialog raises notifications for the two
                    // setting names; if the user confirms without causing either, both stay null
                    // and null is written later.
                    string newIsSSCertSetting = null;
                    string newCertBlobSetting = null;
                    vm.PropertyChanged += delegate(object o, PropertyChangedEventArgs e)
                    {
                        if (e.PropertyName=="IsSSCertSetting")
                        {
                            newIsSSCertSetting = vm.IsSSCertSetting;
                        }
                        else if (e.PropertyName=="CertBlobSetting")
                        {
                            newCertBlobSetting = vm.CertBlobSetting;
                        }
                    };
                    dialog.DataContext = vm;
                    // A null or false dialog result counts as cancel: busy flags are cleared and
                    // nothing is stored or saved.
                    if (!dialog.ShowDialog().GetValueOrDefault())
                    {
                        rootVm.IsBusy = false;
                        EnableDisableWizard(false);
                        return;
                    }

                    string accessToken = null;
                    // Sign-in runs off the UI thread; the values captured from the dialog are
                    // applied only in the completion delegate, after a token has been obtained.
                    ExecuteUtils.ExecuteBackgroundTask(delegate
                    {
                        ParameterExtViewModel azEnvironment = rootNode.FindExtParameter(AllExts.Microsoft365, "Office365_AzureEnvironment");
                        // A null result from the environment check becomes false through
                        // GetValueOrDefault.
                        accessToken = M365Authenticator.SignInForServicePrincipalConfiguration(ExtSetAzEnvExtensions.IsGCCHigh(azEnvironment?.Value?.ToString()).GetValueOrDefault());
                    }, delegate(Task t, Exception ex)
                    {
                        rootVm.IsBusy = false;
                        EnableDisableWizard(false);
                        if (ex != null)
                        {
                            FlatMessageBoxViewModel.Show(rootVm.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, ex.Message);
                            return;
                        }
                        // A null token with no exception ends the flow quietly; settings stay
                        // untouched, and busy state has already been cleared.
                        if (accessToken == null)
                        {
                            return;
                        }
                        // The values are assigned before the save task starts, and the busy flags
                        // are raised again for the save stage.
                        IsSSCertSetting = newIsSSCertSetting;
                        CertBlobSetting = newCertBlobSetting;
                        this.ConfigureSpToken = accessToken;
                        rootVm.IsBusy = true;
                        EnableDisableWizard(true);
                        ExecuteUtils.ExecuteBackgroundTask(delegate
                        {
                            // SaveSettings does nothing when no extension node is found.
                            SaveSettings(rootNode);
                        }, delegate(Task t1, Exception ex1)
                        {
                            if (ex1 != null)
                            {
                                rootVm.IsBusy = false;
                                EnableDisableWizard(false);
                                FlatMessageBoxViewModel.Show(rootVm.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, ex1.Message);
                                return;
                            }
                            // After a successful save, the node's settings are filled again from
                            // the stored values.
                            ResetExtSettings(rootNode);
                            rootVm.IsBusy = false;
                            EnableDisableWizard(false);
                            // The follow-up question is asked only when ParentVm's window is not
                            // the configuration wizard.
                            if (!IsInitialWizard())
                            {
                                // A stored status with IsChecked set skips the prompt and reuses
                                // its saved MbResult.
                                Status status = DoNotShowStatus.Get(Properties.Resources.QuestionRunCheckSettingsAfterExtensionSettingsSaved);
                                if (!status.IsChecked)
                                {
                                    bool isChecked;
                                    var result = FlatMessageBoxViewModel.ShowQuestionChecked(rootVm.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.QuestionRunCheckSettingsAfterExtensionSettingsSaved, out isChecked);
                                    // A ticked box persists the answer and reads it back; an
                                    // unticked one keeps the answer for this run only.
                                    if (isChecked)
                                    {
                                        DoNotShowStatus.Set(Properties.Resources.QuestionRunCheckSettingsAfterExtensionSettingsSaved, new Status() { IsChecked = isChecked, MbResult = result });
                                        status = DoNotShowStatus.Get(Properties.Resources.QuestionRunCheckSettingsAfterExtensionSettingsSaved);
                                    }
                                    else
                                    {
                                        status.MbResult = result;
                                    }
                                }
                                // Only a Yes, whether fresh or stored, runs the root settings
                                // check.
                                if (status.MbResult == System.Windows.MessageBoxResult.Yes)
                                {
                                    rootNode.ParentVM.CheckSettingsCommand.Execute(null);
                                }
                            }
                        });
                    });
                }, () => { return true; });
            }
        }

        /// <summary>
        /// Unlike Value, these setters raise their notifications on the calling thread, without
        /// RunInUIThread.
        /// </summary>
        internal string IsSSCertSetting { get => isSSCertSetting; set { isSSCertSetting = value; OnNotifyPropertyChanged("IsSSCertSetting"); } }
        internal string CertBlobSetting { get => certBlobSetting; set { certBlobSetting = value; OnNotifyPropertyChanged("CertBlobSetting"); } }
        internal string ConfigureSpToken { get => configureSpToken; set { configureSpToken = value; OnNotifyPropertyChanged("ConfigureSpToken"); } }

        private string isSSCertSetting;
        private string certBlobSetting;
        private string configureSpToken;

        private void SaveSettings(RootNode rootNode)
        {
            ExtSettingsItem m365Ext = rootNode.FindExtensionNode(AllExts.Microsoft365);
            if (m365Ext!=null)
                m365Ext.SilentSave();
        }
        private void ResetExtSettings(RootNode rootNode)
        {
            ExtSettingsItem m365Ext = rootNode.FindExtensionNode(AllExts.Microsoft365);
            if (m365Ext != null)
                m365Ext.FillSettings();
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged!=null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }
        #endregion

        /// <summary>
        /// Acts only when ParentVm's window is a ConfigurationWizard whose DataContext is its view
        /// model; the argument goes straight into IsModuleBusy, so true means busy.
        /// </summary>
        private void EnableDisableWizard(bool isBusy)
        {
            if (ParentVm.Hwnd is ConfigurationWizard configurationWizard)
            {
                if (configurationWizard.DataContext is ConfigurationWizardViewModel configurationWizardViewModel)
                {
                    configurationWizardViewModel.IsModuleBusy = isBusy;
                }
            }
        }
        private bool IsInitialWizard()
        {
            return ParentVm.Hwnd is ConfigurationWizard;
        }
    }
}
