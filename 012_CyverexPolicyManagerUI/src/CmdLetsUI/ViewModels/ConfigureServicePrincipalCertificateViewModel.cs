/*
 * Backs a two-page WPF wizard dialog that picks the certificate for a service principal: either a
 * generated certificate rebuilt from stored content, or a custom certificate chosen in a separate
 * selection dialog. Two mirrored flags decide which thumbprint/expiry pair the bound Thumbprint,
 * Expires, status text, status color and Next command read. Every setter raises change
 * notifications for each property computed from it, so the view refreshes. Page 1 allows Next only
 * when the chosen certificate has an expiry in the future. Page 2's Next turns the choice into two
 * setting strings, stores them in IsSSCertSetting and CertBlobSetting, sets the dialog result to
 * true and closes Hwnd, so Hwnd must be assigned before any command runs.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    /// <summary>
    /// Represents a ViewModel for the ConfigureServicePrincipalCertificateDlg dialog.
    /// </summary>
    public sealed class ConfigureServicePrincipalCertificateViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Seeds only one thumbprint/expiry pair from the caller's saved values. With
        /// isSSCertificate true they go to the generated pair and the custom pair stays null;
        /// otherwise the reverse. The flag fields are written directly rather than through the
        /// properties, so no notifications fire while the object is being built. The wizard stage
        /// keeps its default, Page1.
        /// </summary>
        public ConfigureServicePrincipalCertificateViewModel(
            string thumbprint,
            DateTime? expires,
            bool isSSCertificate,
            string options)
        {
            // Passed later to the communication manager's GetParameterContent to fetch the content
            // a generated certificate is rebuilt from.
            this.options = options;
            this.isSSCertificate = isSSCertificate;
            // The two selection flags are always kept opposite; both flag setters below preserve
            // this.
            isCustomCertificate = !isSSCertificate;
            if (isSSCertificate)
            {
                SSThumbprint = thumbprint;
                SSExpires = expires;
            }
            else
            {
                CustomThumbprint = thumbprint;
                CustomExpires = expires;
            }
        }
        /// <summary>
        /// Represents main window.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Represents visibility of the 1st page.
        /// </summary>
        public Visibility Page1Visibility => WizardStage switch
        {
            WizardStageEnum.Page1 => Visibility.Visible,
            _ => Visibility.Collapsed,
        };
        /// <summary>
        /// Represents visibility of the 2nd page.
        /// </summary>
        public Visibility Page2Visibility => WizardStage switch
        {
            WizardStageEnum.Page2 => Visibility.Visible,
            _ => Visibility.Collapsed,
        };

        private readonly string options;

        /// <summary>
        /// Starts at Page1, the enum's first value, because the constructor never assigns it.
        /// </summary>
        private WizardStageEnum wizardStage;
        private WizardStageEnum WizardStage
        {
            get { return wizardStage; }
            set
            {
                // The page visibilities and PrevVisibility are computed from the stage and have no
                // setters, so their notifications must be raised here.
                wizardStage = value;
                OnNotifyPropertyChanged(nameof(WizardStage));
                OnNotifyPropertyChanged(nameof(Page1Visibility));
                OnNotifyPropertyChanged(nameof(Page2Visibility));
                OnNotifyPropertyChanged(nameof(PrevVisibility));
            }
        }

        private bool isSSCertificate;
        /// <summary>
        /// Represents whether the generated Service Principal Certificate was selected. 
        /// </summary>
        public bool IsSSCertificate
        {
            get { return isSSCertificate; }
            set
            {
                // Writes the opposite flag's field directly, not through IsCustomCertificate, so
                // the two setters never call each other in a loop. It then notifies both flags and
                // every property computed from the selection. Notifying the command properties
                // makes bindings read a fresh command whose can-execute check sees the new
                // selection.
                isSSCertificate = value;
                isCustomCertificate = !value;
                OnNotifyPropertyChanged(nameof(IsSSCertificate));
                OnNotifyPropertyChanged(nameof(IsCustomCertificate));
                OnNotifyPropertyChanged(nameof(SelectCertificateCommand));
                OnNotifyPropertyChanged(nameof(GenerateCertificateCommand));
                OnNotifyPropertyChanged(nameof(Thumbprint));
                OnNotifyPropertyChanged(nameof(Expires));
                OnNotifyPropertyChanged(nameof(CertificateStatusColor));
                OnNotifyPropertyChanged(nameof(CertificateStatus));
                OnNotifyPropertyChanged(nameof(NextCommand));
            }
        }

        private bool isCustomCertificate;
        /// <summary>
        /// Represents whether custome certificate was selected. 
        /// </summary>
        public bool IsCustomCertificate
        {
            get { return isCustomCertificate; }
            set
            {
                // Mirror of IsSSCertificate's setter: setting true here makes IsSSCertificate
                // false, and the same dependent properties are refreshed.
                isCustomCertificate = value;
                isSSCertificate = !value;
                OnNotifyPropertyChanged(nameof(IsCustomCertificate));
                OnNotifyPropertyChanged(nameof(IsSSCertificate));
                OnNotifyPropertyChanged(nameof(SelectCertificateCommand));
                OnNotifyPropertyChanged(nameof(GenerateCertificateCommand));
                OnNotifyPropertyChanged(nameof(Thumbprint));
                OnNotifyPropertyChanged(nameof(Expires));
                OnNotifyPropertyChanged(nameof(CertificateStatusColor));
                OnNotifyPropertyChanged(nameof(CertificateStatus));
                OnNotifyPropertyChanged(nameof(NextCommand));
            }
        }

        /// <summary>
        /// Gets the generated Service Principal Certificate thumbprint.
        /// </summary>
        internal string SSThumbprint { get; private set; }

        /// <summary>
        /// Gets expiration date of the generated Service Principal Certificate.
        /// </summary>
        internal DateTime? SSExpires { get; private set; }

        /// <summary>
        /// Gets custom certificate thumbprint.
        /// </summary>
        internal string CustomThumbprint { get; private set; }

        /// <summary>
        /// Gets expirations date of custom certificate.
        /// </summary>
        internal DateTime? CustomExpires { get; private set; }

        /// <summary>
        /// Holds the certificate object; its setter copies the expiry and thumbprint into SSExpires
        /// and SSThumbprint, which are what the rest of the class reads.
        /// </summary>
        private X509Certificate2 ssCertificate;
        /// <summary>
        /// Represents the generated Service Principal Certificate.
        /// </summary>
        public X509Certificate2 SSCertificate
        {
            get { return ssCertificate; }
            set
            {
                // Assigning null clears both SSExpires and SSThumbprint through the
                // null-conditional reads, which also disables Next on Page 1 while the generated
                // certificate is selected. The display properties are notified even when the
                // custom certificate is selected; their values are then unchanged.
                ssCertificate = value;
                SSExpires = ssCertificate?.NotAfter;
                SSThumbprint = ssCertificate?.Thumbprint;
                OnNotifyPropertyChanged(nameof(SSCertificate));
                OnNotifyPropertyChanged(nameof(Thumbprint));
                OnNotifyPropertyChanged(nameof(Expires));
                OnNotifyPropertyChanged(nameof(CertificateStatusColor));
                OnNotifyPropertyChanged(nameof(CertificateStatus));
                OnNotifyPropertyChanged(nameof(NextCommand));
            }
        }

        private X509Certificate2 customCertificate;
        /// <summary>
        /// Represents custom certificate.
        /// </summary>
        public X509Certificate2 CustomCertificate
        {
            get { return customCertificate; }
            set
            {
                // Same pattern as SSCertificate for the custom pair. The Select Certificate
                // command sets it only after the selection dialog returns true.
                customCertificate = value;
                CustomExpires = customCertificate?.NotAfter;
                CustomThumbprint = customCertificate?.Thumbprint;
                OnNotifyPropertyChanged(nameof(CustomCertificate));
                OnNotifyPropertyChanged(nameof(Thumbprint));
                OnNotifyPropertyChanged(nameof(Expires));
                OnNotifyPropertyChanged(nameof(CertificateStatusColor));
                OnNotifyPropertyChanged(nameof(CertificateStatus));
                OnNotifyPropertyChanged(nameof(NextCommand));
            }
        }
        /// <summary>
        /// Represents the generated Service Principal Certificate thumbprint or custom certificate thumbprint.
        /// </summary>
        public string Thumbprint => IsSSCertificate ? SSThumbprint : CustomThumbprint;

        /// <summary>
        /// Represents the generated Service Principal Certificate expiration date or custom certificate expiration date.
        /// </summary>
        public string Expires => IsSSCertificate ? SSExpires?.ToString() : CustomExpires?.ToString();

        /// <summary>
        /// Gets brush for certificate status text.
        /// </summary>
        public Brush CertificateStatusColor => !IsExpired ?
                                                       Brushes.Gray :
                                                       Brushes.Red;

        /// <summary>
        /// Gets status for the certificate(s)/
        /// </summary>
        public string CertificateStatus
        {
            get
            {
                // An expired certificate takes priority over the countdown text. Otherwise the
                // days left are the whole Days of the span, truncated: an expiry 3 days and 20
                // hours from now gives 3. If the selected pair has no expiry, the status is null.
                if (IsExpired)
                {
                    return Resources.ConfigureCertificateDlgExpiredStatus;
                }
                DateTime? expires = IsSSCertificate ? SSExpires : CustomExpires ;
                if (expires != null)
                {
                    // Uses local DateTime.Now, the same clock IsExpired and CanNextCommand compare
                    // against, so the status text, color and Next button agree.
                    TimeSpan span = expires.Value - DateTime.Now;
                    return string.Format(Resources.ConfigureCertificateDlgExpiresInStatus, span.Days.ToString());
                }
                return null;
            }
        }

        /// <summary>
        /// Represents command bound to the 'Generate Certificate' button.
        /// Generates the Service Principal Certificate.
        /// </summary>
        public ICommand GenerateCertificateCommand => new RCommand(() =>
                                                                   {
                                                                       // Declared outside the work delegate so the
                                                                       // completion callback can read what the delegate
                                                                       // produced.
                                                                       X509Certificate2 generatedSSCertificate = null;

                                                                       ExecuteUtils.ExecuteBackgroundTask(() =>
                                                                       {
                                                                           // Fetches the content named by options and wraps it
                                                                           // in a setting value with the certificate-blob id,
                                                                           // which the shared extension turns back into a
                                                                           // certificate.
                                                                           string fromOptions = RootNode.GetRootNode().CommunicationManager.GetParameterContent(options);
                                                                           var extSetVal = new PolicyManager.Common.ExtSetVal
                                                                           {
                                                                               Id = "Office365_CertBlob",
                                                                               Val = fromOptions
                                                                           };

                                                                           generatedSSCertificate = extSetVal.FromExtSetValFromUI();
                                                                       },
                                                                       (task, ex) =>
                                                                       {
                                                                           // On failure the current generated certificate is
                                                                           // left unchanged and the exception message is shown
                                                                           // over Hwnd.
                                                                           if (ex != null)
                                                                           {
                                                                               FlatMessageBoxViewModel.Show(Hwnd,
                                                                                   MessageBoxType.Error,
                                                                                   Resources.MessageBoxCaption,
                                                                                   ex.Message);
                                                                           }
                                                                           else
                                                                           {
                                                                               SSCertificate = generatedSSCertificate;
                                                                               // Set after SSCertificate, so the selection
                                                                               // notifications raised here see the new thumbprint
                                                                               // and expiry. Because this command is enabled only
                                                                               // while IsSSCertificate is true, this mainly
                                                                               // re-raises those notifications.
                                                                               IsSSCertificate = true;
                                                                           }
                                                                       });
                                                                   },
                                                                   () => IsSSCertificate);
        /// <summary>
        /// Represents command bound to the 'Select Certificate' button.
        /// Selects custom certificate.
        /// </summary>
        public ICommand SelectCertificateCommand => new RCommand(() =>
                                                                 {
                                                                     // The selection dialog is owned by this dialog's
                                                                     // window and gets its own view model, whose Hwnd is
                                                                     // the selection dialog.
                                                                     var dlg = new SelectServicePrincipalCertificateDlg
                                                                     {
                                                                         Owner = Hwnd,
                                                                     };

                                                                     var vm = new SelectServicePrincipalCertificateViewModel
                                                                     {
                                                                         Hwnd = dlg,
                                                                     };
                                                                     dlg.DataContext = vm;

                                                                     // ShowDialog returns a nullable bool; a cancelled or
                                                                     // closed selection (false or null) leaves
                                                                     // CustomCertificate as it was.
                                                                     if (dlg.ShowDialog() == true)
                                                                     {
                                                                         CustomCertificate = vm.Certificate;
                                                                     }
                                                                 },
                                                                 () => IsCustomCertificate);

        /// <summary>
        /// Represents command that opens the certificate configuration help link.
        /// </summary>
        public ICommand ConfigurationHelpCommand => new RCommand(() =>
                                                                 {
                                                                     // Any exception from Process.Start is shown in an
                                                                     // error box instead of propagating out of the
                                                                     // command.
                                                                     try
                                                                     {
                                                                         Process.Start(Resources.ConfigureCertificateDlgConfigurationLink);
                                                                     }
                                                                     catch (Exception ex)
                                                                     {
                                                                         FlatMessageBoxViewModel.Show(Hwnd,
                                                                                                      MessageBoxType.Error,
                                                                                                      Resources.MessageBoxCaption,
                                                                                                      ex.Message);
                                                                     }
                                                                 },
                                                                 () => true);
        /// <summary>
        /// Represents visibility of 'Prev' button.
        /// </summary>
        public Visibility PrevVisibility => WizardStage switch
        {
            WizardStageEnum.Page2 => Visibility.Visible,
            _ => Visibility.Collapsed,
        };

        /// <summary>
        /// Represents command bound to the 'Prev' button.
        /// </summary>
        public ICommand PrevCommand => new RCommand(() => PrevStep(), CanPrevCommand);

        /// <summary>
        /// Represents command bound to the 'Next' button, or 'OK' button.
        /// </summary>
        public ICommand NextCommand => new RCommand(() => NextStep(), CanNextCommand);

        /// <summary>
        /// Prev is possible only from Page2; every other stage returns false.
        /// </summary>
        public bool CanPrevCommand()
        {
            return WizardStage switch
            {
                WizardStageEnum.Page1 => false,
                WizardStageEnum.Page2 => true,
                _ => false,
            };
        }

        public bool CanNextCommand()
        {
            // On Page 1 the selected pair must have an expiry strictly after now. A certificate
            // with no expiry, including one not chosen yet, keeps Next disabled, and an expiry
            // equal to now counts as expired, matching IsExpired. Page 2 always allows OK.
            switch (WizardStage)
            {
                case WizardStageEnum.Page1:
                    if (IsSSCertificate && SSExpires != null && SSExpires > DateTime.Now)
                    {
                        return true;
                    }

                    return IsCustomCertificate && CustomExpires != null && CustomExpires > DateTime.Now;
                case WizardStageEnum.Page2:
                    return true;
            }

            // Reached only for a stage outside the two enum values.
            return false;
        }
        /// <summary>
        /// Determines whether the selected certificate expired.
        /// </summary>
        private bool IsExpired
        {
            get
            {
                // A missing expiry is not treated as expired, so the status color stays gray and
                // no expired text appears when nothing has been chosen.
                if (IsSSCertificate)
                {
                    return SSExpires != null && SSExpires <= DateTime.Now;
                }
                else
                {
                    return CustomExpires != null && CustomExpires <= DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Output read by the caller after the dialog closes; stays null until Page 2's OK
        /// succeeds.
        /// </summary>
        private string isSSCertSetting;
        /// <summary>
        /// Returns IsSSCert configuration setting generated from the dialog.
        /// </summary>
        internal string IsSSCertSetting
        {
            get { return isSSCertSetting; }
            set
            {
                isSSCertSetting = value;
                OnNotifyPropertyChanged(nameof(IsSSCertSetting));
            }
        }
        /// <summary>
        /// Second output, holding the Val of the certificate setting built from the selected
        /// certificate, or of the empty setting when none was chosen.
        /// </summary>
        private string certBlobSetting;
        /// <summary>
        /// Returns CertBlob configuration setting generated from the dialog.
        /// </summary>
        internal string CertBlobSetting
        {
            get { return certBlobSetting; }
            set
            {
                certBlobSetting = value;
                OnNotifyPropertyChanged(nameof(CertBlobSetting));
            }
        }
        /// <summary>
        /// Moves back only from Page2; on Page1 this does nothing.
        /// </summary>
        private void PrevStep()
        {
            if( WizardStage == WizardStageEnum.Page2)
            {
                WizardStage = WizardStageEnum.Page1;
            }
        }
        /// <summary>
        /// Page 1 advances to Page 2; on Page 2 the same command finishes the wizard through Next2.
        /// </summary>
        private void NextStep()
        {
            switch(WizardStage)
            {
                case WizardStageEnum.Page1:
                    WizardStage = WizardStageEnum.Page2;
                    break;
                case WizardStageEnum.Page2:
                    Next2();
                    break;
            }
        }

        /// <summary>
        /// Builds both settings in the work delegate and publishes them only in the completion
        /// callback. On an error the outputs keep their earlier values and the dialog stays open.
        /// The certificate of the selected kind is converted; if it is null,
        /// GetExtSetValFromUIEmpty supplies an empty setting value instead.
        /// </summary>
        private void Next2()
        {
            PolicyManager.Common.ExtSetVal newIsSSCertSetting = null;
            PolicyManager.Common.ExtSetVal newCertBlob = null;

            ExecuteUtils.ExecuteBackgroundTask(() =>
            {
                // The flag itself becomes a setting value; its Val is what IsSSCertSetting
                // exposes.
                newIsSSCertSetting = ExtSetIsSSCertExtensions.ToSetting(IsSSCertificate);
                if (IsSSCertificate)
                {
                    newCertBlob = SSCertificate == null ?
                                                             ExtSetCertificateDtoExtensions.GetExtSetValFromUIEmpty() :
                                                             SSCertificate.ToExtSetValFromUI(IsSSCertificate);
                }
                else
                {
                    newCertBlob = CustomCertificate == null ?
                                                                 ExtSetCertificateDtoExtensions.GetExtSetValFromUIEmpty() :
                                                                 CustomCertificate.ToExtSetValFromUI(IsSSCertificate);
                }
            },
            (t, ex) =>
            {
                // The exception message is shown over Hwnd, and the user stays on Page 2 and can
                // retry.
                if (ex != null)
                {
                    FlatMessageBoxViewModel.Show(Hwnd,
                                                 MessageBoxType.Error,
                                                 Resources.MessageBoxCaption,
                                                 ex.Message);
                }
                else
                {
                    // Only the Val strings are exposed; the null-conditionals give null if a
                    // conversion returned null.
                    IsSSCertSetting = newIsSSCertSetting?.Val;
                    CertBlobSetting = newCertBlob?.Val;
                    // Setting DialogResult reports true to the ShowDialog caller; WPF allows this
                    // only when Hwnd was opened with ShowDialog.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }
            });
        }
        /// <summary>
        /// Occurs whenever when properties were changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the subscribers and raises <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        public void OnNotifyPropertyChanged(string propertyName)
        {
            // Copies the handler to a local so a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var e = PropertyChanged;

            if (e != null)
            {
                e(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Page1 is where Next depends on the chosen certificate's expiry; Page2 is the last step,
        /// where Next builds the settings and closes the dialog.
        /// </summary>
        private enum WizardStageEnum
        {
            Page1,
            Page2
        }
    }
}
