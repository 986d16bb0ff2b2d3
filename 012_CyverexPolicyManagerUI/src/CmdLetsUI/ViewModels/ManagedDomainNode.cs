/*
 * A WPF view model for one managed domain entry. It exposes the entry's domain path, domain
 * controller, alternative controller, credential, default and excluded flags, and test errors to
 * bound controls, along with commands that open dialogs to edit them. Most setters write straight
 * through to the wrapped ManagedDomain, raise change notifications with Notify, and call
 * RootVM.Update so the parent list can react. Forest-level data comes from
 * RootVM.GetForest(Forest), so every node of the same forest reads and changes one shared forest
 * record. Credentials are kept as one XML string whose Credentials element carries U and P
 * attributes; display properties read the user name back out of it, and ChangeCred builds a new
 * string.
 */
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    /// <summary>
    /// Each instance wraps one ManagedDomain plus a link to the parent view model. Command
    /// properties build a new RCommand on every read: the first lambda is the action and the second
    /// decides whether it can run.
    /// </summary>
    public class ManagedDomainNode : Cyverex.CommonUI.VMBase
    {

        /// <summary>
        /// Starts true in the constructor. While it is true, the Dc and AltDc setters skip
        /// RootVM.Update. It is cleared only when a directory lookup in ChangeDC or ChangeAltDC
        /// fails. The commands call RootVM.Update themselves after a successful change, so updates
        /// happen either way.
        /// </summary>
        public bool DcControlDisabled { get; set; }
        /// <summary>
        /// Per-domain test result; null means no error. It drives DcForeground, AltDcForeground,
        /// ShowErrorLink, ShowNormalDomain and ShowError. Assigning it raises no change
        /// notification.
        /// </summary>
        public ErrorInfo ErrorInfo { get; set; }
        /// <summary>
        /// Parent view model. It supplies the forest records, the owner window (Hwnd), the test
        /// results, the API-managed forest name and the Update call used after every edit.
        /// </summary>
        public ManagedDomainsVM RootVM { get; set; }
        public ManagedDomain ManagedDomain { get; set; }

        /// <summary>
        /// Keeps the given parent and domain record. DcControlDisabled starts true, so setting Dc
        /// or AltDc does not call RootVM.Update until a lookup failure clears the flag.
        /// </summary>
        public ManagedDomainNode(ManagedDomainsVM parentVm, ManagedDomain managedDomain)
        {
            RootVM = parentVm;
            ManagedDomain = managedDomain;
            DcControlDisabled = true;
        }

        /// <summary>
        /// Black while the domain is included and gray once it is excluded. The Include setter
        /// raises the change notification for this property.
        /// </summary>
        public Brush DomainColor
        {
            get
            {
                if (!Exclude)
                    return Brushes.Black;
                else
                    return Brushes.Gray;
            }
        }

        /// <summary>
        /// The domain is held in distinguished-name form, as DomainPathDispl and the default-domain
        /// match in ChangeForestDetails expect, for example "DC=corp,DC=example".
        /// </summary>
        public string Domain
        {
            get
            {
                return ManagedDomain.Domain;
            }

            set
            {
                ManagedDomain.Domain = value;
                Notify("Domain");
            }
        }

        /// <summary>
        /// Read-only key used with RootVM.GetForest to reach the forest record shared by the nodes
        /// of this forest.
        /// </summary>
        public string Forest
        {
            get
            {
                return ManagedDomain.Forest;
            }
        }

        /// <summary>
        /// Set to true by ChangeCred whenever it stores a new or cleared credential.
        /// </summary>
        public bool CredChanged
        {
            get
            {
                return ManagedDomain.CredChanged;
            }

            set
            {
                ManagedDomain.CredChanged = value;
                Notify("CredChanged");
            }
        }

        /// <summary>
        /// Holds the raw credential XML string, or an empty string, which the display properties
        /// show as "&lt;Use Default Credential&gt;".
        /// </summary>
        public string Credential
        {
            get
            {
                return ManagedDomain.Credential;
            }

            set
            {
                ManagedDomain.Credential = value;
                Notify("Credential");
            }
        }

        /// <summary>
        /// The expanded state lives on the shared forest record, so expanding or collapsing one
        /// node changes it for each node of the same forest. GetForest must return a record here,
        /// or the access throws.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return RootVM.GetForest(Forest).ShowExpanded;
            }

            set
            {
                RootVM.GetForest(Forest).ShowExpanded = value;
                Notify("IsExpanded");
            }
        }

        public bool ForestHasError
        {
            get
            {
                // Every null guard must hold before the search runs. When any of them fails, the
                // property reports no error.
                if (RootVM.GetForest(Forest) != null && RootVM != null && RootVM.DomainsTestInfo != null
                    && RootVM.DomainsTestInfo.Forests != null)
                {
                    // Matches only an entry whose name equals Forest without regard to case and
                    // that also has a non-blank DcOrGCError or AltDcOrGCError. A name match with
                    // no error text still yields false.
                    var forestInfo = RootVM.DomainsTestInfo.Forests.Find((f) => { return string.Compare(f.DomainOrForest, Forest, true) == 0 && (!string.IsNullOrWhiteSpace(f.DcOrGCError) || !string.IsNullOrWhiteSpace(f.AltDcOrGCError)); });
                    if (forestInfo != null)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Hides the forest Exchange setting when the owner window is the ConfigurationWizard. It
        /// is shown in every other case, including when RootVM is null.
        /// </summary>
        public Visibility ForestExchangeVisibility
        {
            get
            {
                if (RootVM != null && RootVM.Hwnd is Cyverex.PolicyManagerUI.View.ConfigurationWizard)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Produces the label for how Exchange is managed in this forest.
        /// </summary>
        public string ForestExchange
        {
            get
            {
                var ForestManagedItem = RootVM.GetForest(Forest);

                // The API-managed forest takes priority over the stored option. For example,
                // ForestManagedByAPI "corp.example" and Forest "CORP.EXAMPLE" compare equal
                // without regard to case, so the result is "Enabled (Exchange Server API)"
                // whatever ExchangeMgmt holds.
                if (!string.IsNullOrWhiteSpace(RootVM.ForestManagedByAPI) && string.Compare(RootVM.ForestManagedByAPI, Forest, true) == 0)
                {
                    return "Enabled (Exchange Server API)";
                }
                else if (ForestManagedItem.ExchangeMgmt == Cyverex.PolicyManager.Common.Interfaces.ManagedForestsOptions.Disabled)
                {
                    return "Disabled";
                }
                else if (ForestManagedItem.ExchangeMgmt == Cyverex.PolicyManager.Common.Interfaces.ManagedForestsOptions.ExchangeExtension)
                {
                    return "Enabled (direct attributes update in AD)";
                }
                else
                {
                    // Any other ExchangeMgmt value is shown as an empty string.
                    return "";
                }
            }
        }

        /// <summary>
        /// Shows the user name from the forest's credential rather than from this domain's
        /// credential. The parsing matches CredentialDispl.
        /// </summary>
        public string ForestCredDisplay
        {
            get
            {
                var cred = RootVM.GetForest(Forest).Credential;

                // Only a string that starts with this exact UTF-16 declaration followed by
                // "<Credentials", and that ends in "/>", is parsed. Any other value, including
                // null or empty, falls through to the placeholder.
                if (cred != null && cred.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && cred.EndsWith("/>"))
                {
                    try
                    {
                        using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(cred)))
                        {
                            // Moves to the Credentials element and then onto its U attribute, so
                            // ReadContentAsString returns the user name.
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");

                            var uname = reader.ReadContentAsString();

                            return string.Format("{0}", uname);
                        }
                    }
#pragma warning disable CS0168
                    catch (Exception ex)
                    {
                        // A parse failure is only traced, and the property then returns the
                        // placeholder below.
                        PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                    }
#pragma warning restore CS0168
                }
                return "<Use Default Credential>";
            }
        }

        /// <summary>
        /// Opens the forest settings dialog for this node's forest. On OK it either deletes the
        /// forest or copies the edited values back onto the shared forest record, then updates the
        /// parent. Cancel changes nothing.
        /// </summary>
        public System.Windows.Input.ICommand ChangeForestDetails
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    // The dialog view model is built over the shared forest record. Edited values
                    // are compared against this same record afterwards.
                    var api = RootVM.GetForest(Forest);

                    Cyverex.PolicyManagerUI.Dialogs.ForestSettings.ForestSettingsDialog dialog = new Cyverex.PolicyManagerUI.Dialogs.ForestSettings.ForestSettingsDialog();
                    dialog.Owner = RootVM.Hwnd;
                    var vm = new ForestSettingsVM(dialog, api, RootVM)
                    {
                    };

                    // Tells the dialog when this forest is the one managed through the Exchange
                    // API, using the same case-insensitive name test as ForestExchange.
                    if (!string.IsNullOrWhiteSpace(RootVM.ForestManagedByAPI) && string.Compare(RootVM.ForestManagedByAPI, Forest, true) == 0)
                    {
                        vm.ExchangedAPIPowered = true;
                    }
                    dialog.DataContext = vm;

                    if (dialog.ShowDialog() == true)
                    {
                        // Deletion replaces every other change. In that case neither Update nor
                        // Refresh runs here.
                        if (vm.DeleteForestFlag)
                        {
                            RootVM.DeleteForest(api.Forest);
                        }
                        else
                        {
                            // These text comparisons ignore case, so a value that differs only in
                            // letter case is not written back. The same applies to AltGCServer,
                            // Credential and DefaultSuffix below.
                            if (string.Compare(api.GCServer, vm.ManagedForest.GCServer, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                api.GCServer = vm.ManagedForest.GCServer;
                            }

                            if (api.ExchangeMgmt != vm.ExchangeManagement)
                            {
                                api.ExchangeMgmt = vm.ExchangeManagement;
                            }

                            if (string.Compare(api.AltGCServer, vm.ManagedForest.AltGCServer, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                api.AltGCServer = vm.ManagedForest.AltGCServer;
                            }

                            if (api.CredChanged != vm.ManagedForest.CredChanged)
                            {
                                api.CredChanged = vm.ManagedForest.CredChanged;
                            }

                            if (string.Compare(api.Credential, vm.ManagedForest.Credential, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                api.Credential = vm.ManagedForest.Credential;
                            }
                            if (string.Compare(api.DefaultSuffix, vm.ManagedForest.DefaultSuffix, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                api.DefaultSuffix = vm.ManagedForest.DefaultSuffix;
                            }

                            // Runs only when a non-blank default domain differs from its initial
                            // value. The dotted name becomes a distinguished name:
                            // "corp.example.com" becomes "DC=corp,DC=example,DC=com".
                            if (!string.IsNullOrWhiteSpace(vm.DefaultDomain) && vm.DefaultDomain != vm.DefaultDomainInitial)
                            {
                                var defDomPath = string.Join(",", vm.DefaultDomain.Split('.').Select((string a) => { return "DC=" + a; }));
                                // Every child is cast to ManagedDomainNode. All children are
                                // cleared first, and then each child whose Domain matches the
                                // distinguished name without regard to case is marked. Every
                                // IsDefault assignment also calls RootVM.Update.
                                foreach (ManagedDomainNode domainItem in RootVM.Children)
                                {
                                    domainItem.IsDefault = false;
                                    if (string.Compare(domainItem.ManagedDomain.Domain, defDomPath, true) == 0)
                                        domainItem.IsDefault = true;
                                }
                            }

                            // Runs after all fields are copied. When ManagedDomains is present, it
                            // is refreshed as well.
                            RootVM.Update();

                            if (RootVM.ManagedDomains != null)
                            {
                                RootVM.ManagedDomains.Refresh();
                            }
                        }
                    }
                }, () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Picks this domain's controller. A plain click, or any click for a manually added forest,
        /// opens the DC selection dialog for the domain. Shift on a discovered forest opens a
        /// directory object picker over the Global Catalog and takes the chosen computer's
        /// dNSHostName instead. It can run only while the domain is not excluded.
        /// </summary>
        public System.Windows.Input.ICommand ChangeDC
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    ManagedForest managedForest = RootVM.GetForest(Forest);
                    // ModifierKeys is read when the command runs, and the test is exact equality.
                    // Shift together with Ctrl therefore takes this first branch.
                    if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift || managedForest.IsManualAdded)
                    {
                        var domain = Domain;
                        Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogView view = new Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogView();
                        Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogViewModel vm = new Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogViewModel(view, domain);
                        view.DataContext = vm;
                        view.Owner = RootVM.Hwnd;
                        if (view.ShowDialog() == true)
                        {
                            if (!string.IsNullOrWhiteSpace(vm.SelectedDC))
                            {
                                // When the new controller is a Global Catalog and the current Dc
                                // equals the forest's GC server, the forest GC server follows the
                                // new choice. This must run before Dc is overwritten, because it
                                // compares the old value.
                                if (vm.SelDCItem != null && vm.SelDCItem.IsGlobalCatalog && string.Compare(Dc, managedForest.GCServer, true) == 0)
                                {
                                    managedForest.GCServer = vm.SelectedDC;
                                }
                                // The Dc setter already notifies. Update is called explicitly
                                // because the setter skips it while DcControlDisabled is true.
                                Dc = vm.SelectedDC;
                                Notify("Dc");
                                RootVM.Update();
                            }
                        }
                    }
                    else if (!managedForest.IsManualAdded)
                    {
                        try
                        {
                            Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog dialog = new CommonUI.CommonDialogs.DirectoryObjectDialog();
                            dialog.MultiSelect = false;
                            dialog.TargetComputer = null;
                            // Limits the picker to the Global Catalog scope; MultiSelect is false,
                            // so a single selection is expected.
                            dialog.AddScope(CommonUI.CommonDialogs.DirectoryScope.GlobalCatalog, false, false, false, true, false, false, CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.All);
                            if (dialog.ShowDialog(new Cyverex.CommonUI.Wpf32Window(RootVM.Hwnd)) == System.Windows.Forms.DialogResult.OK)
                            {
                                // After OK, the first selection is used.
                                var sel = dialog.Selections[0];
                                if (sel != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(sel.ADSPath))
                                    {
                                        try
                                        {
                                            using (var ent = new System.DirectoryServices.DirectoryEntry(sel.ADSPath))
                                            {
                                                // Loads only the dNSHostName attribute of the
                                                // selected object. Binding or loading failures go to
                                                // the inner catch.
                                                ent.RefreshCache(new[] { "dNSHostName" });

                                                var name = ent.Properties["dNSHostName"].Value as string;
                                                // A blank host name leaves Dc unchanged, though the
                                                // notification and Update below still run.
                                                if (!string.IsNullOrWhiteSpace(name))
                                                {
                                                    Dc = name;
                                                }
                                                Notify("Dc");
                                                RootVM.Update();
                                            }
                                        }
#pragma warning disable CS0168
                                        catch (Exception ex)
                                        {
                                            // After a failed lookup, DcControlDisabled is cleared.
                                            // From then on, Dc and AltDc assignments also call
                                            // RootVM.Update. The exception text is shown to the
                                            // user.
                                            DcControlDisabled = false;
                                            Notify("DcControlDisabled");
                                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                                        }
#pragma warning restore CS0168
                                    }
                                }
                            }
                        }
#pragma warning disable CS0168
                        catch (Exception ex)
                        {
                            // Covers failures in building or showing the picker. Unlike the inner
                            // catch, this one also traces the exception.
                            DcControlDisabled = false;
                            Notify("DcControlDisabled");

                            PM.GetLog().Trace(ex, "[SelectDomain failed]");
                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                        }
#pragma warning restore CS0168
                    }
                },
                () =>
                {
                    // Excluded domains cannot change their controller.
                    return !Exclude;
                });
            }
        }

        /// <summary>
        /// Reads the raw ManagedDomain.AltDc because the AltDc property substitutes "&lt;Not
        /// Set&gt;" for an empty value. The clear link is visible only when an alternative
        /// controller is set and the domain is included.
        /// </summary>
        public Visibility ClearAltDCVisibility
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ManagedDomain.AltDc) && !Exclude)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Clears the alternative controller. The AltDc getter then shows "&lt;Not Set&gt;", and
        /// the visibility notification hides the clear link.
        /// </summary>
        public System.Windows.Input.ICommand ClearAltDC
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    AltDc = string.Empty;
                    Notify("AltDc");
                    Notify("ClearAltDCVisibility");
                    RootVM.Update();
                },
                () =>
                {
                    return !Exclude;
                });
            }
        }

        /// <summary>
        /// Mirrors ChangeDC for the alternative controller. The same Shift rule chooses between the
        /// DC dialog and the Global Catalog picker, and the forest's AltGCServer is kept in step
        /// with it.
        /// </summary>
        public System.Windows.Input.ICommand ChangeAltDC
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    ManagedForest managedForest = RootVM.GetForest(Forest);
                    if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift || managedForest.IsManualAdded)
                    {
                        var domain = Domain;
                        Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogView view = new Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogView();
                        Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogViewModel vm = new Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog.SelectDCDialogViewModel(view, domain);
                        view.DataContext = vm;
                        view.Owner = RootVM.Hwnd;
                        if (view.ShowDialog() == true)
                        {
                            if (!string.IsNullOrWhiteSpace(vm.SelectedDC))
                            {
                                // The forest's alternative GC server follows the choice only when
                                // the chosen server is a Global Catalog and the current AltDc
                                // value equals it without regard to case. The comparison uses the
                                // AltDc property value.
                                if (vm.SelDCItem != null && vm.SelDCItem.IsGlobalCatalog && string.Compare(AltDc, managedForest.AltGCServer, true) == 0)
                                {
                                    managedForest.AltGCServer = vm.SelectedDC;
                                }
                                AltDc = vm.SelectedDC;
                                Notify("AltDc");
                                // Raised so the clear link appears once a value is set.
                                Notify("ClearAltDCVisibility");
                                RootVM.Update();
                            }
                        }
                    }
                    else if (!managedForest.IsManualAdded)
                    {
                        try
                        {
                            Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog dialog = new CommonUI.CommonDialogs.DirectoryObjectDialog();
                            dialog.MultiSelect = false;
                            dialog.TargetComputer = null;
                            dialog.AddScope(CommonUI.CommonDialogs.DirectoryScope.GlobalCatalog, false, false, false, true, false, false, CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.All);
                            if (dialog.ShowDialog(new Cyverex.CommonUI.Wpf32Window(RootVM.Hwnd)) == System.Windows.Forms.DialogResult.OK)
                            {
                                var sel = dialog.Selections[0];
                                if (sel != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(sel.ADSPath))
                                    {
                                        try
                                        {
                                            using (var ent = new System.DirectoryServices.DirectoryEntry(sel.ADSPath))
                                            {
                                                ent.RefreshCache(new[] { "dNSHostName" });

                                                var name = ent.Properties["dNSHostName"].Value as string;
                                                if (!string.IsNullOrWhiteSpace(name))
                                                {
                                                    AltDc = name;
                                                }
                                                Notify("AltDc");
                                                Notify("ClearAltDCVisibility");
                                                RootVM.Update();
                                            }
                                        }
#pragma warning disable CS0168
                                        catch (Exception ex)
                                        {
                                            // Same failure handling as ChangeDC: clears
                                            // DcControlDisabled and shows the error.
                                            DcControlDisabled = false;
                                            Notify("DcControlDisabled");
                                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                                        }
#pragma warning restore CS0168
                                    }
                                }
                            }
                        }
#pragma warning disable CS0168
                        catch (Exception ex)
                        {
                            DcControlDisabled = false;
                            Notify("DcControlDisabled");

                            PM.GetLog().Trace(ex, "[SelectDomain failed]");
                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                        }
#pragma warning restore CS0168
                    }
                },
                () =>
                {
                    return !Exclude;
                });
            }
        }

        /// <summary>
        /// Edits this domain's credential. It parses the existing XML to recover the user name and
        /// the stored password value, shows the credentials dialog with the user name and a mask of
        /// eight asterisks, and on OK writes either an empty credential or a new XML string. Every
        /// path ends by raising Credential and CredentialDispl.
        /// </summary>
        public System.Windows.Input.ICommand ChangeCred
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    try
                    {
                        bool changePassword = false;
                        var u = string.Empty;
                        var p = string.Empty;
                        var exisP = string.Empty;

                        var cred = Credential;
                        // Uses the same format check as CredentialDispl. When the check fails, the
                        // dialog opens with an empty user name and an empty password.
                        if (cred != null && cred.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && cred.EndsWith("/>"))
                        {
                            try
                            {
                                using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(cred)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");

                                    u = reader.ReadContentAsString();

                                    // The stored P value is kept untouched so it can be written
                                    // back unchanged if the user leaves the masked password alone.
                                    reader.MoveToAttribute("P");
                                    exisP = reader.ReadContentAsString();

                                    // The mask stands in for an existing password in the dialog.
                                    // It is set only when parsing reaches this point.
                                    p = "********";
                                }
                            }
#pragma warning disable CS0168
                            catch (Exception ex)
                            {
                                // On a parse failure, whatever values were read so far stay as
                                // they are and the dialog still opens.
                                PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                            }
#pragma warning restore CS0168
                        }

                        var newUser = string.Empty;
                        var newPassword = string.Empty;

                        Nullable<bool> dialogResult = null;

                        if (!changePassword)
                        {
                            Cyverex.CommonUI.Dialogs.SpecifyCredentials dialog = new Cyverex.CommonUI.Dialogs.SpecifyCredentials();
                            Cyverex.CommonUI.Dialogs.SpecifyCredentialsViewModel vm = new CommonUI.Dialogs.SpecifyCredentialsViewModel();
                            dialog.DataContext = vm;
                            dialog.Owner = RootVM.Hwnd;
                            vm.Hwnd = dialog;
                            vm.UserName = u;
                            vm.UserPassword = p;
                            // The user name and password are read back from the view model after
                            // the dialog closes, whatever its result.
                            dialogResult = dialog.ShowDialog();
                            newUser = vm.UserName;
                            newPassword = vm.UserPassword;
                        }
                        else
                        {
                            Cyverex.CommonUI.Dialogs.SpecifyCredentialsPassword dialog = new Cyverex.CommonUI.Dialogs.SpecifyCredentialsPassword();
                            Cyverex.CommonUI.Dialogs.SpecifyCredentialPasswordViewModel vm = new CommonUI.Dialogs.SpecifyCredentialPasswordViewModel();
                            dialog.DataContext = vm;
                            dialog.Owner = RootVM.Hwnd;
                            vm.Hwnd = dialog;
                            vm.UserName = u;
                            vm.UserPassword = p;
                            vm.ConfirmUserPassword = p;
                            dialogResult = dialog.ShowDialog();
                            newUser = vm.UserName;
                            newPassword = vm.UserPassword;
                        }
                        // Nothing is stored unless the dialog returns true. A cancel or a null
                        // result still reaches the notifications below.
                        if (dialogResult != null)
                        {
                            if (dialogResult == true)
                            {


                                // A blank user name clears the credential, so the display
                                // properties fall back to "<Use Default Credential>".
                                if (string.IsNullOrWhiteSpace(newUser))
                                {
                                    Credential = string.Empty;
                                    CredChanged = true;
                                    RootVM.Update();
                                }
                                else
                                {

                                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                    // Builds a lone Credentials element with attributes in the
                                    // order U, an optional toencode, then P. OuterXml writes it
                                    // self-closing, which satisfies the "/>" check in the parsers.
                                    System.Xml.XmlElement node = (System.Xml.XmlElement)doc.AppendChild(doc.CreateElement("Credentials"));
                                    node.SetAttribute("U", (newUser != null ? newUser : ""));

                                    var locPassword = newPassword != null ? newPassword : "";
                                    var pass = string.Empty;
                                    // A password still equal to the mask is taken as unchanged:
                                    // the previously stored P value is reused and no toencode
                                    // attribute is written. A password that really is eight
                                    // asterisks is therefore treated the same way.
                                    if (locPassword == "********")
                                    {
                                        pass = exisP;
                                    }
                                    else
                                    {
                                        // A newly entered password gets the fixed toencode marker
                                        // attribute, and its value is passed through
                                        // DiffieHellman.EcDiffieHellman before being stored in P.
                                        node.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                                        pass = Cyverex.PolicyManager.Common.DiffieHellman.EcDiffieHellman(locPassword);
                                    }
                                    node.SetAttribute("P", pass);

                                    // OuterXml carries no declaration, so the UTF-16 declaration
                                    // is prefixed by hand to match the StartsWith check used by
                                    // the parsers.
                                    Credential = string.Format("<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", doc.OuterXml);
                                    CredChanged = true;
                                    RootVM.Update();
                                }
                            }
                        }
                        // Raised on every path, including cancel, so bound text is re-read.
                        Notify("Credential");
                        Notify("CredentialDispl");
                    }
#pragma warning disable CS0168
                    catch (Exception ex)
                    {
                        // Any failure is only traced. If it occurs before Credential is assigned,
                        // the stored credential is unchanged.
                        PM.GetLog().Trace(ex, "ValuePickerCommand()>>");
                    }
#pragma warning restore CS0168
                },
                () =>
                {
                    return !Exclude;
                });
            }
        }


        /// <summary>
        /// Complement of ShowErrorForest; both are recomputed from ForestHasError on each read.
        /// </summary>
        public Visibility ShowNormalForest
        {
            get
            {
                if (!ForestHasError)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility ShowErrorForest
        {
            get
            {
                if (ForestHasError)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the forest's Global Catalog errors. It takes the first test entry whose name
        /// matches the forest without regard to case, then builds one paragraph for the primary
        /// server error and one for the alternative server error. When that entry has no error
        /// text, no message is shown.
        /// </summary>
        public System.Windows.Input.ICommand ShowForestError
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    var managedForest = RootVM.GetForest(Forest);
                    // Requires a forest record and a non-empty forest test list. Otherwise the
                    // command does nothing.
                    if (managedForest != null && RootVM.DomainsTestInfo != null
                        && RootVM.DomainsTestInfo.Forests != null && RootVM.DomainsTestInfo.Forests.Count > 0)
                    {
                        var errorInfo = RootVM.DomainsTestInfo.Forests.Find((ErrorInfo f) => { return string.Compare(f.DomainOrForest, managedForest.Forest, true) == 0; });
                        if (errorInfo != null)
                        {
                            if (!string.IsNullOrWhiteSpace(errorInfo.DcOrGCError) || !string.IsNullOrWhiteSpace(errorInfo.AltDcOrGCError))
                            {
                                StringBuilder pres = new StringBuilder();
                                if (!string.IsNullOrWhiteSpace(errorInfo.DcOrGCError))
                                {
                                    // Each paragraph names the server taken from the same entry as
                                    // the error text.
                                    pres.AppendLine("Unable to contact the Global Catalog server '" + errorInfo.DcOrGC + "'. This server might be down, does not exist, or not have the Active Directory Web Services running, or credentials are invalid.");
                                    pres.AppendLine();
                                }

                                if (!string.IsNullOrWhiteSpace(errorInfo.AltDcOrGCError))
                                {
                                    pres.AppendLine("Unable to contact the alternative Global Catalog server '" + errorInfo.AltDcOrGC + "'. This server might be down, does not exist, or not have the Active Directory Web Services running, or credentials are invalid.");
                                    pres.AppendLine();
                                }

                                Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Error, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, pres.ToString());
                            }
                        }
                    }
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Per-domain counterpart of ShowForestError. It reads this node's ErrorInfo and shows
        /// nothing when it is null or has no error text.
        /// </summary>
        public System.Windows.Input.ICommand ShowError
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    if (ErrorInfo != null)
                    {
                        if (!string.IsNullOrWhiteSpace(ErrorInfo.DcOrGCError) || !string.IsNullOrWhiteSpace(ErrorInfo.AltDcOrGCError))
                        {
                            StringBuilder pres = new StringBuilder();
                            if (!string.IsNullOrWhiteSpace(ErrorInfo.DcOrGCError))
                            {
                                pres.AppendLine("Unable to contact the server '" + ErrorInfo.DcOrGC + "'. This server might be down, does not exist, or not have the Active Directory Web Services running, or credentials are invalid.");
                                pres.AppendLine();
                            }

                            if (!string.IsNullOrWhiteSpace(ErrorInfo.AltDcOrGCError))
                            {
                                pres.AppendLine("Unable to contact the alternative server '" + ErrorInfo.AltDcOrGC + "'. This server might be down, does not exist, or not have the Active Directory Web Services running, or credentials are invalid.");
                                pres.AppendLine();
                            }

                            Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(RootVM.Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Error, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, pres.ToString());
                        }
                    }
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Turns the distinguished name into dotted form and appends status tags. For example,
        /// "DC=corp,DC=example,DC=com" on a default, excluded domain gives "corp.example.com
        /// (default) (disabled)".
        /// </summary>
        public string DomainPathDispl
        {
            get
            {
                // A Domain that is blank or does not begin with "DC=" is shown as an empty string.
                if (!string.IsNullOrWhiteSpace(Domain) && Domain.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    var sb = new StringBuilder();

                    // The parts are not trimmed, so a part such as " DC=b" after a space, or one
                    // such as "OU=x", does not start with "DC=" and is left out.
                    foreach (var subDomain in Domain.Split(new[] { ',' }))
                    {
                        if (subDomain.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(".");
                            }
                            // Drops the three-character "DC=" prefix and keeps only the label.
                            sb.Append(subDomain.Substring(3));
                        }
                    }

                    var ret = sb.ToString();

                    if (ManagedDomain.IsDefault)
                    {
                        ret += " (default)";
                    }
                    if (ManagedDomain.Exclude)
                    {
                        ret += " (disabled)";
                    }
                    return ret;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The default domain is shown in bold.
        /// </summary>
        public FontWeight FontWeight
        {
            get
            {
                if (!ManagedDomain.IsDefault)
                    return FontWeights.Regular;
                else
                    return FontWeights.Bold;
            }
        }

        /// <summary>
        /// Writes through to the record and notifies. RootVM.Update runs only once
        /// DcControlDisabled has been cleared.
        /// </summary>
        public string Dc
        {
            get
            {
                return ManagedDomain.Dc;
            }
            set
            {
                ManagedDomain.Dc = value;
                Notify("Dc");
                if (!DcControlDisabled)
                {
                    RootVM.Update();
                }
            }
        }

        public string AltDc
        {
            get
            {
                // Never returns an empty value. An unset alternative controller reads as "<Not
                // Set>", so code that needs the raw value reads ManagedDomain.AltDc instead.
                if (!string.IsNullOrWhiteSpace(ManagedDomain.AltDc))
                    return ManagedDomain.AltDc;
                else
                    return "<Not Set>";
            }
            set
            {
                ManagedDomain.AltDc = value;
                Notify("AltDc");
                if (!DcControlDisabled)
                {
                    RootVM.Update();
                }
            }
        }

        /// <summary>
        /// Each assignment calls RootVM.Update, including each one made in the default-domain loop
        /// of ChangeForestDetails.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                return ManagedDomain.IsDefault;
            }
            set
            {
                ManagedDomain.IsDefault = value;
                Notify("IsDefault");
                RootVM.Update();
            }
        }

        /// <summary>
        /// Gray when the domain is excluded, whatever the error state. Otherwise it is red when
        /// DcOrGCError has text and black when it does not.
        /// </summary>
        public Brush DcForeground
        {
            get
            {
                if (!Exclude)
                {
                    if (ErrorInfo == null || string.IsNullOrWhiteSpace(ErrorInfo.DcOrGCError))
                    {
                        return Brushes.Black;
                    }
                    else
                    {
                        return Brushes.Red;
                    }
                }
                return Brushes.Gray;
            }
        }

        /// <summary>
        /// Same rule as DcForeground, applied to AltDcOrGCError.
        /// </summary>
        public Brush AltDcForeground
        {
            get
            {
                if (!Exclude)
                {
                    if (ErrorInfo == null || string.IsNullOrWhiteSpace(ErrorInfo.AltDcOrGCError))
                    {
                        return Brushes.Black;
                    }
                    else
                    {
                        return Brushes.Red;
                    }
                }
                return Brushes.Gray;
            }
        }

        /// <summary>
        /// Visible when ErrorInfo has either error text. It is the exact complement of
        /// ShowNormalDomain.
        /// </summary>
        public Visibility ShowErrorLink
        {
            get
            {
                if (ErrorInfo == null || (string.IsNullOrWhiteSpace(ErrorInfo.DcOrGCError) && string.IsNullOrWhiteSpace(ErrorInfo.AltDcOrGCError)))
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ShowNormalDomain
        {
            get
            {
                if (ErrorInfo == null || (string.IsNullOrWhiteSpace(ErrorInfo.DcOrGCError) && string.IsNullOrWhiteSpace(ErrorInfo.AltDcOrGCError)))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the U attribute of this domain's credential, or "&lt;Use Default Credential&gt;"
        /// when the value is not in the expected format or cannot be parsed.
        /// </summary>
        public string CredentialDispl
        {
            get
            {
                var cred = Credential;

                if (cred != null && cred.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && cred.EndsWith("/>"))
                {
                    try
                    {
                        using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(cred)))
                        {
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");

                            var uname = reader.ReadContentAsString();

                            return string.Format("{0}", uname);
                        }
                    }
#pragma warning disable CS0168
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                    }
#pragma warning restore CS0168
                }
                return "<Use Default Credential>";
            }
        }

        /// <summary>
        /// Inverse view of Exclude for a checkbox.
        /// </summary>
        public bool Include
        {
            get
            {
                return !ManagedDomain.Exclude;
            }

            set
            {
                // Besides Exclude and Include, it notifies the colors, the display path, the
                // clear-link visibility and the three command properties, so bound controls
                // re-query whether those commands can run.
                ManagedDomain.Exclude = !value;
                Notify("Exclude");
                Notify("Include");
                Notify("DomainColor");
                Notify("DcForeground");
                Notify("AltDcForeground");
                Notify("DcForeground");
                Notify("ChangeCred");
                Notify("ChangeAltDC");
                Notify("ChangeDC");
                Notify("DomainPathDispl");
                Notify("ClearAltDCVisibility");
                // Update is skipped when there is no parent.
                if (RootVM != null)
                {
                    RootVM.Update();
                }
            }
        }

        /// <summary>
        /// Shares the same flag as Include, but its setter raises only the Exclude notification
        /// before calling Update.
        /// </summary>
        public bool Exclude
        {
            get
            {
                return ManagedDomain.Exclude;
            }

            set
            {
                ManagedDomain.Exclude = value;
                Notify("Exclude");
                if (RootVM != null)
                {
                    RootVM.Update();
                }
            }
        }
    }
}
