/*
 * Backs an About dialog. The constructor stores the version info, product name and domain DN, then
 * runs UpdateLicenseInfo, which asks LicenseValidator to verify the license and fills the title,
 * the details, the red flag and a list of parameter rows. Most other properties are computed on
 * each read from the stored check result, so they show whatever UpdateLicenseInfo last produced.
 * The apply-license command installs a chosen file, reruns UpdateLicenseInfo and then raises
 * change notices by name for each dependent property. Two more commands open web pages and prefer
 * a URL set by the caller over a default taken from resources.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// One row of the license details list, pairing a label (a resource string or a license
    /// parameter key) with its value as text.
    /// </summary>
    public class LicParamValue
    {
        public string LicParameter { get; set; }
        public string LicValue { get; set; }
    }

    public class AboutDlgViewModel : VMBase
    {
        #region Properties

        public string AboutLinkURL { get; set; }
        public string ContactSalesLinkURL { get; set; }
        public Window Hwnd { get; set; }
        /// <summary>
        /// UpdateLicenseInfo replaces this with a new collection rather than clearing it, so the
        /// view only picks up the new rows once this property is notified.
        /// </summary>
        public ObservableCollection<LicParamValue> LicenseDetailsItems { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Copied from the validator's messages; TitleColor reads it to choose red over black.
        /// </summary>
        bool _titileRed;
        /// <summary>
        /// Result of the latest verification; the computed properties below treat a null result, or
        /// a null License inside it, as having no license.
        /// </summary>
        Cyverex.License.LicenseCheckResult licCheck;
        /// <summary>
        /// Supplies ProductVersion for Version and is passed to both the verify call and the apply
        /// call.
        /// </summary>
        readonly FileVersionInfo _fvi;
        readonly string _assemblyProduct;
        bool _hideHelp;
        bool _hideLicense;

        /// <summary>
        /// Verifies the license for this version info, product and domain DN, copies the message
        /// title, details and red flag, then rebuilds the detail rows. It runs from the constructor
        /// and again after a license is applied successfully.
        /// </summary>
        void UpdateLicenseInfo()
        {
            Cyverex.License.LicenseValidator lv = new License.LicenseValidator();
            // _domainDN has to be assigned before this call; the constructor sets it just before
            // calling UpdateLicenseInfo.
            this.licCheck = lv.VerifyLicense(_fvi, _assemblyProduct, _domainDN);
            var m = Cyverex.License.LicenseValidator.GetMessages(this.licCheck);
            Title = m.Title;
            Details = m.Details;
            _titileRed = m.IsTitleRed;

            LicenseDetailsItems = new ObservableCollection<LicParamValue>();

            // With no License object, the list stays empty and only the title and details are
            // shown.
            if (this.licCheck.License != null)
            {
                LicenseDetailsItems.Add(new LicParamValue { LicParameter = Resources.LicenseType, LicValue = this.licCheck.License.LicType.ToString() });

                // A Free license, or a null Expiration, shows About_LicenseExpirationNever; any
                // other license shows the Expiration text as it is.
                LicenseDetailsItems.Add(new LicParamValue { LicParameter = Resources.LicenseExpiration, LicValue = (this.licCheck.License.Expiration != null && this.licCheck.License.LicType != License.LicenseType.Free) ? this.licCheck.License.Expiration : Resources.About_LicenseExpirationNever });

                LicenseDetailsItems.Add(new LicParamValue { LicParameter = Resources.LicenseCount, LicValue = this.licCheck.License.UsersCount.ToString(System.Globalization.CultureInfo.InvariantCulture) });

                LicenseDetailsItems.Add(new LicParamValue { LicParameter = Resources.ProductVersion, LicValue = this.licCheck.License.Version });

                // This row appears only when DesignMode is exactly 1, so its value always reads
                // "1".
                if (this.licCheck.License.DesignMode == 1)
                {
                    LicenseDetailsItems.Add(new LicParamValue { LicParameter = Resources.DesignMode, LicValue = this.licCheck.License.DesignMode.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }

                // Any extra license parameters follow the fixed rows, in the order Params
                // enumerates them.
                foreach (var p in this.licCheck.License.Params)
                {
                    LicenseDetailsItems.Add(new LicParamValue { LicParameter = p.Key, LicValue = p.Value });
                }
            }
        }
        #endregion

        public Visibility ShowHelpTab => _hideHelp ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ShowLicenseTab => _hideLicense ? Visibility.Collapsed : Visibility.Visible;

        #region Constructors

        /// <summary>
        /// Same as the seven-argument constructor, with the added option of collapsing the license
        /// tab.
        /// </summary>
        public AboutDlgViewModel(FileVersionInfo fvi, string productName, string currentDomain, string domainDn, Window hWnd, bool aboutActive, bool hideHelp, bool hideLicense)
            : this(fvi, productName, currentDomain, domainDn, hWnd, aboutActive, hideHelp)
        {
            // Assigned after the chained constructor has already run UpdateLicenseInfo; that
            // method does not read this flag, so the order leaves the license data unaffected.
            _hideLicense = hideLicense;
        }

        string _domainDN = string.Empty;

        public AboutDlgViewModel(FileVersionInfo fvi, string productName, string currentDomain, string domainDn, Window hWnd, bool aboutActive, bool hideHelp = false)
        {
            Hwnd = hWnd;
            // Index of the tab selected at start: 0 when aboutActive is true, otherwise 1.
            InitTab = aboutActive ? 0 : 1;
            _hideHelp = hideHelp;
            _hideLicense = false;
            _fvi = fvi;
            _assemblyProduct = productName;
            _domainDN = domainDn;

            // For a null or whitespace domain, CurrentDomain stays null.
            if (!string.IsNullOrWhiteSpace(currentDomain))
            {
                CurrentDomain = string.Format(Resources.About_CurrentDomain, currentDomain);
            }

            this.UpdateLicenseInfo();
        }

        #endregion

        #region Public properties

        public int InitTab { get; set; }

        public string WebSiteURL => Resources.About_WebSite;

        public string CustomProductName { get; set; }

        /// <summary>
        /// CustomProductName replaces the constructor's product name only when it holds text that
        /// is not whitespace.
        /// </summary>
        public string ProductName => string.IsNullOrWhiteSpace(this.CustomProductName) ? _assemblyProduct : this.CustomProductName;

        public string Version => string.Format(Resources.About_Version, _fvi.ProductVersion);

        /// <summary>
        /// Computed again on every read from the current Windows identity.
        /// </summary>
        public string CurrentUser => string.Format(Resources.About_CurrentUser, GetInitiatorLogonName());

        /// <summary>
        /// Current domain name.
        /// </summary>
        public string CurrentDomain { get; set; }

        /// <summary>
        /// Collapses the title row when the validator supplied no title.
        /// </summary>
        public Visibility TitleVisibility => string.IsNullOrWhiteSpace(this.Title) ? Visibility.Collapsed : Visibility.Visible;

        public string Title { get; set; }

        public string Details { get; set; }

        /// <summary>
        /// The color of the text.
        /// </summary>
        public Brush TitleColor => this._titileRed ? Brushes.Red : Brushes.Black;

        /// <summary>
        /// For a paid license that has expired, this gives the Expiration text, a space and the
        /// expired note. When DaysBeforeExpire is below 15 and not 0 (for example 7), the note
        /// instead gives the day count. In any other case only the date and a space remain. A Free
        /// license gives the never-expires text.
        /// </summary>
        public string LicenseExpirationDetails
        {
            get
            {
                var sb = new StringBuilder("");

                if (this.licCheck != null && this.licCheck.License != null && this.licCheck.License.LicType != License.LicenseType.Free)
                {
                    sb.Append(this.licCheck.License.Expiration);
                    sb.Append(" ");

                    if (this.licCheck.Expired)
                    {
                        sb.Append(Resources.About_LicenseExpirationExpired);
                    }
                    else
                    if (this.licCheck.DaysBeforeExpire < 15 && this.licCheck.DaysBeforeExpire != 0)
                    {
                        var txt = string.Format(Resources.About_LicenseExpirationExpireInXDays, this.licCheck.DaysBeforeExpire);
                        sb.Append(txt);
                    }
                }

                // With no result or no License, the builder stays empty; a paid license with a
                // null Expiration and no note leaves only " ". Both cases fail the whitespace
                // test, so an empty string is returned.
                var s = this.licCheck != null && this.licCheck.License != null && this.licCheck.License.LicType == License.LicenseType.Free ? Resources.About_LicenseExpirationNever : sb.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    return string.Format(Resources.About_LicenseExpiration, s);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Visible when there is no result at all or the user count is nonzero; collapsed when
        /// License is null or the count is 0.
        /// </summary>
        public Visibility LicenseCountDetailsVisibility => this.licCheck == null || (this.licCheck.License != null && this.licCheck.License.UsersCount != 0) ? Visibility.Visible : Visibility.Collapsed;

        public string LicenseCountDetails
        {
            get
            {
                // A zero user count hides the line entirely.
                if (this.licCheck != null && this.licCheck.License != null && this.licCheck.License.UsersCount == 0)
                {
                    return string.Empty;
                }

                // A missing License formats as 0. For example, 25 users with 10 active accounts
                // gives the count text, a space, and then the used-count text for 10.
                string s = string.Format(Resources.About_LicenseCount, this.licCheck != null && this.licCheck.License != null ? this.licCheck.License.UsersCount : 0);

                // The used part is left out when no active accounts are reported.
                if (this.licCheck != null && this.licCheck.ActiveAccountsCount != 0)
                {
                    s = s + " " + string.Format(Resources.About_LicenseCountUsed, this.licCheck.ActiveAccountsCount);
                }

                return s;
            }
        }

        public Brush LicenseExpirationDetailsColor => this.licCheck != null && this.licCheck.Expired ? Brushes.Red : Brushes.Black;

        public Brush LicenseCountDetailsColor => this.licCheck != null && this.licCheck.CountExceeded ? Brushes.Red : Brushes.Black;

        /// <summary>
        /// Always true, so the command is always enabled.
        /// </summary>
        public bool CanGotoWebSiteCommand() => true;

        public ICommand GotoWebSiteCommand
        {
            get
            {
                // A new RCommand is built on every read of this property.
                return new RCommand(() =>
                {
                    if (string.IsNullOrWhiteSpace(this.AboutLinkURL))
                    {
                        Process.Start(string.Format("http://{0}", Resources.About_WebSite));
                    }
                    else
                    {
                        Process.Start(this.AboutLinkURL);
                    }

                }, () => CanGotoWebSiteCommand()
                );
            }
        }

        public bool CanApplyLicenseCommand() => true;

        public ICommand ApplyLicenseCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Only files and paths that exist can be chosen; the default extension and the
                    // filter come from resources.
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        DefaultExt = Resources.LicenseFormat_Ext,
                        Filter = Resources.LicenseFormat_SpecifyLicenseFile,
                        CheckFileExists = true,
                        CheckPathExists = true
                    };

                    // A cancelled dialog leaves both the license and the view unchanged.
                    if (openFileDialog.ShowDialog() == true)
                    {
                        if (Cyverex.License.LicenseValidator.ApplyNewLicense(openFileDialog.FileName, _fvi, _assemblyProduct))
                        {
                            // Must run before the notices below so that the bindings read the new
                            // result.
                            this.UpdateLicenseInfo();

                            // None of these properties raise change events by themselves, so each
                            // one computed from the messages or from licCheck is notified by name.
                            Notify("Title");
                            Notify("TitleVisibility");
                            Notify("Details");
                            Notify("TitleColor");

                            // The collection instance was replaced, so the property itself has to
                            // be notified.
                            Notify("LicenseDetailsItems");

                            Notify("LicenseCountDetailsColor");
                            Notify("LicenseCountDetails");
                            Notify("LicenseCountDetailsVisibility");
                            Notify("LicenseExpirationDetails");
                            Notify("LicenseExpirationDetailsColor");
                        }
                        else
                        {
                            // The error box uses the product name as its caption.
                            MessageBox.Show(Resources.FailedLicenseUpdate, _assemblyProduct, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }

                }, () => CanApplyLicenseCommand()
                );
            }
        }

        public bool CanContactSalesCommand() => true;

        public ICommand ContactSalesCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (string.IsNullOrWhiteSpace(this.ContactSalesLinkURL))
                    {
                        Process.Start(string.Format("http://{0}", Resources.About_WebSiteSales));
                    }
                    else
                    {
                        Process.Start(this.ContactSalesLinkURL);
                    }
                }, () => CanContactSalesCommand()
                );
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the name of the current Windows account, or an empty string if GetCurrent gave
        /// null.
        /// </summary>
        string GetInitiatorLogonName()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            if (wi != null)
                return wi.Name;
            return string.Empty;
        }

        #endregion
    }
}
