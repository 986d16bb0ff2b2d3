/*
 * Provides a dialog that shows the managed Active Directory domains grouped by forest and records
 * which of them are licensed. The window class only loads its XAML; ManagedDomainsSummaryVM does
 * the work. On construction, it reads a comma-separated licensed-domain list and an XML list of
 * managed domains from two extension-setting groups on a worker task, converts each distinguished
 * name to a dotted name and marks it licensed if it is on the list and not excluded. OK writes the
 * licensed, enabled domains back to the same setting and closes the window that Hwnd refers to.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Resources;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System.ComponentModel;
using Cyverex.PolicyManager.Common.Domains;

namespace Cyverex.PolicyManagerUI.Dialogs.ManagedDomainsSummary
{
    /// <summary>
    /// Interaction logic for ManagedDomainsSummaryDialog.xaml
    /// </summary>
    public partial class ManagedDomainsSummaryDialog : Window
    {
        public ManagedDomainsSummaryDialog()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// One row in the grouped list. Its properties raise no change notifications, so values set in
    /// code after the row is displayed are not pushed to bindings.
    /// </summary>
    public class LicensedManagedDomain
    {
        public string Forest
        {
            get;
            set;
        }
        public string Domain
        {
            get;
            set;
        }
        public string DomainDN
        {
            get;
            set;
        }
        public bool IsLicensed
        {
            get;
            set;
        }
        public bool IsEnabled
        {
            get;
            set;
        }
        public bool IsExpanded
        {
            get;
            set;
        }
        /// <summary>
        /// A fixed black brush for every row.
        /// </summary>
        public Brush DomainColor
        {
            get
            {
                return Brushes.Black;
            }
        }
    }

    public class ManagedDomainsSummaryVM : VMBase
    {
        private bool _isBusy = false;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }
        /// <summary>
        /// Case-insensitive, so "Corp.Example.com" on the saved list matches "corp.example.com"
        /// built from a distinguished name.
        /// </summary>
        private HashSet<string> licensedListOnLoad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ManagedDomainsSummaryVM()
        {
            Domains = new List<LicensedManagedDomain>();
            InitData();
        }

        private void InitData()
        {
            try
            {
                // The catch covers only starting the task; the continuation runs however the task
                // body ended.
                Task.Factory.StartNew(() =>
                {
                    IsBusy = true;

                    var parentVM = RootNode.GetRootNode().ParentVM;
                    // Emptied before each load, so names from an earlier load do not carry over.
                    licensedListOnLoad.Clear();

                    List<PolicyManager.Common.ExtSetVal> extSetVals = RootNode.GetRootNode().CommunicationManager.GetExtSettings("CyverexInternal");
                    if (extSetVals != null)
                    {
                        PolicyManager.Common.ExtSetVal ern = extSetVals.Find(x => x.Id == "CyverexInternal_LicensedDomains");
                        if (ern != null && !string.IsNullOrWhiteSpace(ern.Val))
                        {
                            // Splits on commas and drops empty entries without trimming:
                            // "a.com,,b.com" gives {"a.com", "b.com"}, but " b.com" would keep its
                            // leading space and not match.
                            string[] domains = ern.Val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string s in domains)
                            {
                                licensedListOnLoad.Add(s);
                            }
                        }
                    }

                    List<PolicyManager.Common.ExtSetVal> extSetValsAD = RootNode.GetRootNode().CommunicationManager.GetExtSettings("PM.Ext.AD");
                    if (extSetValsAD != null)
                    {
                        PolicyManager.Common.ExtSetVal ern2 = extSetValsAD.Find(z => z.Id == "AD_ManagedDomains");
                        if (ern2 != null && !string.IsNullOrWhiteSpace(ern2.Val))
                        {
                            string managedDomainsVal = ern2.Val;
                            if (!string.IsNullOrWhiteSpace(managedDomainsVal))
                            {
                                // Carriage returns, line feeds and spaces are stripped from both
                                // ends before the XML is parsed.
                                ManagedDomainsRootNode rootNode = ManagedDomainsRootNode.FromXml(managedDomainsVal.Trim(new char[] { '\r', '\n', ' ' }));
                                foreach (ManagedDomain md in rootNode.Domains)
                                {
                                    bool isLicensed = false;
                                    string domainDN = md.Domain;
                                    StringBuilder sbFQDN = new StringBuilder();
                                    // Only the DC= parts are kept, joined with dots and in their
                                    // original order: "OU=X,DC=corp,DC=example,DC=com" becomes
                                    // "corp.example.com". The prefix check ignores case, and
                                    // Substring(3) removes the three-character prefix.
                                    string[] strParts = domainDN.Split(new char[] { ',' });
                                    foreach (string s in strParts)
                                    {
                                        if (s.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (sbFQDN.Length > 0)
                                                sbFQDN.Append(".");
                                            sbFQDN.Append(s.Substring(3));
                                        }
                                    }
                                    string fqdn = sbFQDN.ToString();

                                    // An excluded domain is shown as not licensed even when its
                                    // name is on the saved list.
                                    if (licensedListOnLoad.Contains(fqdn) && !(md.Exclude))
                                        isLicensed = true;

                                    // IsEnabled mirrors the domain's Exclude flag, and every
                                    // forest group starts expanded.
                                    Domains.Add(new LicensedManagedDomain()
                                    {
                                        IsEnabled = !md.Exclude,
                                        Domain = fqdn,
                                        Forest = md.Forest,
                                        IsExpanded = true,
                                        IsLicensed = isLicensed
                                    });
                                }
                            }
                        }
                    }
                })
                .ContinueWith(x =>
                {
                    // Domains is a plain List that raises no change events, so the view is
                    // refreshed to pick up rows added by the worker task.
                    if (ManagedDomains != null)
                        ManagedDomains.Refresh();
                    IsBusy = false;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
            }
        }

        public List<LicensedManagedDomain> Domains { get; set; }
        private ICollectionView _managedDomainsView;
        /// <summary>
        /// Built lazily over Domains and grouped by Forest. Replacing Domains later does not
        /// rebuild this view.
        /// </summary>
        public ICollectionView ManagedDomains
        {
            get
            {
                if (_managedDomainsView == null)
                {
                    if (Domains == null)
                    {
                        Domains = new List<LicensedManagedDomain>();
                    }
                    _managedDomainsView = CollectionViewSource.GetDefaultView(Domains);
                    _managedDomainsView.GroupDescriptions.Add(new PropertyGroupDescription("Forest"));
                }
                return _managedDomainsView;
            }
        }

        public Window Hwnd { get; set; }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        // Joins the licensed, enabled domains with commas, for example
                        // "a.com,b.com"; with none, an empty string is saved. The saved value
                        // replaces the previous contents of the same setting id that InitData
                        // reads.
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;

                            string domainsStr = string.Empty;
                            if (Domains.Count(z => z.IsLicensed && z.IsEnabled) > 0 )
                            {
                                domainsStr = string.Join(",", Domains.Where(o => o.IsLicensed && o.IsEnabled).Select(z => z.Domain).ToList());
                            }
                            RootNode rootNode = RootNode.GetRootNode();

                            rootNode.CommunicationManager.SaveExtSettings("CyverexInternal", new List<PolicyManager.Common.ExtSetVal>()
                            {
                                { new PolicyManager.Common.ExtSetVal(){ Id = "CyverexInternal_LicensedDomains", Val = domainsStr } }
                            });
                        })
                        .ContinueWith(x =>
                        {
                            // Runs on the captured UI context after the save task ends, clearing
                            // the busy flag and closing with DialogResult set to true.
                            IsBusy = false;
                            Hwnd.DialogResult = true;
                            Hwnd.Close();
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(this.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                    }
                },
                () => IsOkEnabled());
            }
        }

        /// <summary>
        /// Always returns true, so OK is also enabled while loading is still in progress.
        /// </summary>
        public bool IsOkEnabled()
        {
            return true;
        }
    }
}
