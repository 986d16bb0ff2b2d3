/*
 * Backs a dialog where the user picks a PFX file and password, then the certificate is loaded and
 * checked before being returned. SelectCommand fills Path from a file picker. OKCommand, enabled
 * once Path is non-blank, runs LoadCertificate then ValidateCertificate. Only after both succeed
 * does it store Certificate and close Hwnd with a true result. Any exception from loading or
 * validation is shown as a formatted error and the dialog stays open, so callers read Certificate
 * only after a true dialog result.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    /// <summary>
    /// Represents a ViewModel for the SelectServicePrincipalCertificateDlg dialog.
    /// </summary>
    public sealed class SelectServicePrincipalCertificateViewModel : INotifyPropertyChanged
    {
        public SelectServicePrincipalCertificateViewModel()
        {
        }
        /// <summary>
        /// Set by the creator to the dialog window; OKCommand uses it as the message box owner and
        /// closes it.
        /// </summary>
        public Window Hwnd { get; set; }
        private string path;
        /// <summary>
        /// Represents path to the pfx file.
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                OnNotifyPropertyChanged(nameof(Path));
                // OKCommand's enable state depends on Path, so its binding is refreshed here.
                OnNotifyPropertyChanged(nameof(OKCommand));
            }
        }
        private string password;
        /// <summary>
        /// Represents password to the pfx file.
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                // May stay null when nothing is entered; it is passed as is to the certificate
                // constructor.
                password = value;
                OnNotifyPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Gets selected x509 certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Represents command bound to the 'Select' button.
        /// </summary>
        public ICommand SelectCommand => new RCommand(() =>
                                                      {
                                                          // CheckFileExists and CheckPathExists make the
                                                          // picker reject names that don't exist. A cancelled
                                                          // picker leaves Path unchanged.
                                                          var dlg = new OpenFileDialog
                                                          {
                                                              DefaultExt = ".pfx",
                                                              Filter = Resources.SelectCertificateOpenCertFilter,
                                                              CheckFileExists = true,
                                                              CheckPathExists = true,
                                                              Multiselect = false,
                                                          };

                                                          if (dlg.ShowDialog() == true)
                                                          {
                                                              Path = dlg.FileName;
                                                          }
                                                      },
                                                      () => true);
        /// <summary>
        /// Represents command bound to the 'OK' button.
        /// </summary>
        public ICommand OKCommand => new RCommand(() =>
                                                  {
                                                      try
                                                      {
                                                          // Load, then validate. An exception at either step
                                                          // skips setting Certificate and closing, so the
                                                          // earlier Certificate value is kept.
                                                          X509Certificate2 cert = LoadCertificate(Path, Password);
                                                          ValidateCertificate(cert);
                                                          Certificate = cert;
                                                          Hwnd.DialogResult = true;
                                                          Hwnd.Close();
                                                      }
                                                      catch (Exception ex)
                                                      {
                                                          FlatMessageBoxViewModel.Show(Hwnd,
                                                                                       MessageBoxType.Error,
                                                                                       Properties.Resources.MessageBoxCaption,
                                                                                       string.Format(Properties.Resources.ErrorSelectCertificateOpenCert, ex.Message));
                                                      }
                                                  },
                                                  () => !string.IsNullOrWhiteSpace(Path));

        /// <summary>
        /// Returns a certificate whose RSA private key can be read through CNG. Exportable storage
        /// is requested so the Export call below can rebuild a PFX that includes the key.
        /// </summary>
        private static X509Certificate2 LoadCertificate(string path, string password)
        {
            var cert = new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);

            // A file without a private key fails early with the no-private-key message.
            if (!cert.HasPrivateKey)
            {
                throw new ApplicationException(Properties.Resources.ErrorSelectCertificateNoPrivateKey);
            }

            try
            {
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    if (rsa == null)
                    {
                        throw new InvalidOperationException(Properties.Resources.ErrorSelectCertificateNoPrivateKey);
                    }

                    if (rsa is RSACng)
                    {
                        // this cert is already read with CNG provider
                        return cert;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrown explicitly so the no-private-key error leaves the method. A
                // CryptographicException from reading the key falls through to the conversion
                // below instead.
                throw;
            }
            catch (CryptographicException)
            {
                // this exception happen only if RSA cert is used
            }

            // Converting cert data to PFX (PKCS12) is a way to read private key with CNG 
            try
            {
                // The export and re-import both use no password. A failure here is rethrown with
                // the legacy CryptoAPI message, keeping the original as the inner exception.
                var cert2 = new X509Certificate2(cert.Export(X509ContentType.Pfx), default(string), X509KeyStorageFlags.Exportable);
                return cert2;
            }
            catch (CryptographicException ex)
            {
                throw new CryptographicException(Properties.Resources.ErrorCertificateUsesLegacyCryptoAPI, ex);
            }
        }

        /// <summary>
        /// Minimum remaining lifetime a selected certificate must have.
        /// </summary>
        private static readonly TimeSpan minValidPeriod = TimeSpan.FromDays(1);

        private static void ValidateCertificate(X509Certificate2 certificate)
        {
            // For example, a certificate expiring 20 hours from now fails this check, and one
            // expiring in 2 days passes.
            if (certificate.NotAfter < DateTime.Now.Add(minValidPeriod))
            {
                throw new ApplicationException(Properties.Resources.ErrorSelectCertificateExpiredIn1Day);
            }

            // Certificates whose validity period has not started yet are rejected.
            if (certificate.NotBefore > DateTime.Now)
            {
                throw new ApplicationException(Properties.Resources.ErrorServicePrincipalCertificateNotActive);
            }

            using (RSA privateKey = certificate.GetRSAPrivateKey())
            {
                if (privateKey == null)
                {
                    throw new InvalidOperationException(Properties.Resources.ErrorSelectCertificateNoPrivateKey);
                }

                // The 2048-bit minimum is applied only to CNG keys; for example, a 1024-bit RSACng
                // key is rejected.
                if ((privateKey is RSACng) && (privateKey.KeySize < 2048))
                {
                    throw new ApplicationException(Properties.Resources.ErrorSelectCertificateKeySizeTooSmall);
                }
            }

            // The signature algorithm's friendly name must contain SHA256, SHA384 or SHA512 in any
            // letter case: sha256RSA passes and sha1RSA fails.
            string signatureName = certificate.SignatureAlgorithm.FriendlyName;
            if (!(signatureName.IndexOf("SHA256", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  signatureName.IndexOf("SHA384", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  signatureName.IndexOf("SHA512", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                throw new ApplicationException(Resources.ErrorSelectCertificateInvalidSignature);
            }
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
            // Copying the delegate to a local keeps a handler that unsubscribes between the null
            // check and the call from causing a null invocation.
            var e = PropertyChanged;

            if (e != null)
            {
                e(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
