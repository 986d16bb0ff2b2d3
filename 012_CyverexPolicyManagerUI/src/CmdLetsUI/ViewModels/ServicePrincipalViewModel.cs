/*
 * Presents a service principal's certificate details as display strings, a brush, a visibility and
 * flags, all derived from one CertificateDto. Setting ConfigurationData parses its text into that
 * DTO, and setting the DTO raises notifications for every derived property on the UI thread. With
 * no certificate loaded, the labels fall back to resource strings, and the certificate counts as
 * self-signed and not expired.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Cyverex.License;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManager.Common.Model;
using Ionic.Zip;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class ServicePrincipalViewModel : INotifyPropertyChanged
    {
        public ServicePrincipalViewModel(ParameterExtViewModel parentVm)
        {
            ParentVm = parentVm;
        }

        public ParameterExtViewModel ParentVm { get; set; }

        /// <summary>
        /// Whitespace-only display text also falls back to the no-certificate text.
        /// </summary>
        public string CertificateValue => string.IsNullOrWhiteSpace(CertificateData?.DisplayValue) ? Properties.Resources.ServicePrincipalNoCertificate : CertificateData?.DisplayValue;
        /// <summary>
        /// A null Expires picks the no-certificate label whatever the self-signed flag says;
        /// otherwise the expiry is formatted into the self-signed or the custom template.
        /// </summary>
        public string CertificateBottomLabel => CertificateData?.Expires == null ? Properties.Resources.BottomLabelServicePrincipalNoCertificate : (IsSsCertificate ? string.Format(Properties.Resources.BottomLabelServicePrincipalSSCertificate, CertificateData?.Expires) : string.Format(Properties.Resources.BottomLabelServicePrincipalCustomCertificate, CertificateData?.Expires));
        public string CertificateExpiresBottomLabel => CertificateData?.Expires != null ? string.Format(Properties.Resources.BottomLabelServicePrincipalExpires, CertificateData?.Expires) : string.Empty;
        public Brush CertificateExpiresBottomLabelColor => (CertificateData?.IsExpired ?? false) ? Brushes.Red : Brushes.Gray;
        /// <summary>
        /// This defaults to true when no data is loaded, so the self-signed warning is visible by
        /// default.
        /// </summary>
        public bool IsSsCertificate => CertificateData?.IsSSCertificate ?? true;
        public bool IsCertificateExpired => CertificateData?.IsExpired ?? false;
        public Visibility SSCertificateWarningVisibility => IsSsCertificate?Visibility.Visible:Visibility.Collapsed;

        private CertificateDto certificateData;
        /// <summary>
        /// Each derived getter reads this field, so every one of them is named in the notification
        /// batch; the trailing empty name refreshes all bindings.
        /// </summary>
        public CertificateDto CertificateData { get => certificateData; set { certificateData = value; RunInUIThread.RunIt(() => { OnNotifyPropertyChanged("CertificateData"); OnNotifyPropertyChanged("CertificateValue"); OnNotifyPropertyChanged("CertificateBottomLabel"); OnNotifyPropertyChanged("CertificateExpiresBottomLabel"); OnNotifyPropertyChanged("CertificateExpiresBottomLabelColor"); OnNotifyPropertyChanged("IsSsCertificate"); OnNotifyPropertyChanged("SSCertificateWarningVisibility"); OnNotifyPropertyChanged("IsCertificateExpired"); OnNotifyPropertyChanged("");}); } }

        private string _configData;
        public string ConfigurationData
        {
            get => _configData;
            set
            {
                _configData = value;
                try
                {
                    // Empty or whitespace text keeps the previous CertificateData rather than
                    // clearing it.
                    if (!string.IsNullOrWhiteSpace(_configData))
                        CertificateData = ExtSetCertificateDtoExtensions.Deserialize(_configData);
                }
                catch (Exception e)
                {
                    // A parse failure is shown in a message box; the raw text stays stored and
                    // announced, and CertificateData keeps its previous value.
                    MessageBox.Show("Invalid json format. Details: " + e.Message);
                }
                RunInUIThread.RunIt(() => { OnNotifyPropertyChanged("ConfigurationData");OnNotifyPropertyChanged(""); });
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged!=null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }
        #endregion
    }
}
