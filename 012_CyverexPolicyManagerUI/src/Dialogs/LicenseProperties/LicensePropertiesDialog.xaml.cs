/*
 * Shows the properties of one licensed extension in a modal window. LicensePropertiesVM reads
 * everything it displays from the LicenseExtensionInfoEx passed to its constructor. Scalar fields
 * are copied into plain properties, and two key/value lists are filled for the limits table and
 * the parameters table. Nothing changes after construction, so none of these properties raise
 * change notifications. The caller must assign Hwnd before OKCommand runs, because the command
 * closes that window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.Dialogs.LicenseProperties
{
    /// <summary>
    /// Interaction logic for LicensePropertiesDialog.xaml
    /// </summary>
    public partial class LicensePropertiesDialog : Window
    {
        public LicensePropertiesDialog()
        {
            InitializeComponent();
        }
    }

    public class LicensePropertiesVM : VMBase
    {
        public string ProductName
        {
            get;
            set;
        }

        public string LicenseType
        {
            get;
            set;
        }

        public string StartDate
        {
            get;
            set;
        }

        public string ExpirationDate
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }

        public string Details
        {
            get;
            set;
        }

        private LicenseExtensionInfoEx _item;
        private List<KeyValuePair<string, string>> _lstLicenseValues = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _lstLicenseLimits = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Copies every value once at construction, so item must not be null. Later changes to item
        /// are not reflected in the dialog.
        /// </summary>
        public LicensePropertiesVM(LicenseExtensionInfoEx item)
        {
            _item = item;
            ProductName = _item.ExtName;
            LicenseType = _item.LicenseType;
            StartDate = _item.Base.IssuedOn;
            ExpirationDate = _item.Expired;
            Status = _item.Status;
            Details = _item.Details;

            // The limits table always has exactly these two rows, with the two counts formatted
            // through ToString.
            LicenseLimits.Add(new KeyValuePair<string, string>("Hybrid or Cloud Users", _item.Base.UsersCount.ToString()));
            LicenseLimits.Add(new KeyValuePair<string, string>("Non-Hybrid Users", _item.Base.NonHybridUsersCount.ToString()));

            // Parameters are optional. A null or empty LicenseParameters leaves LicenseDetails
            // empty. Otherwise each entry becomes one row in source order, keyed by Pn with Pv as
            // the value, and duplicate keys are kept.
            if (_item.Base.LicenseParameters != null && _item.Base.LicenseParameters.Count > 0)
            {
                foreach (PolicyManager.Common.PpObjVals z in _item.Base.LicenseParameters)
                {
                    LicenseDetails.Add(new KeyValuePair<string, string>(z.Pn, z.Pv));
                }
            }
        }

        public Window Hwnd { get; set; }

        public List<KeyValuePair<string, string>> LicenseDetails
        {
            get
            {
                return _lstLicenseValues;
            }
        }

        public List<KeyValuePair<string, string>> LicenseLimits
        {
            get
            {
                return _lstLicenseLimits;
            }
        }

        /// <summary>
        /// A new command object is built on every read. Executing it marks the dialog as accepted
        /// and closes Hwnd, so Hwnd must already be set.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },
                () => IsOkEnabled());
            }
        }

        public bool IsOkEnabled()
        {
            return true;
        }
    }
}
