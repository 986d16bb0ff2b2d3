/*
 * Backs a WPF dialog that adds or edits one forest mapping entry: a forest name, optional
 * credentials, an optional global catalog host, and a required web portal URL and query id. Every
 * bound property reads and writes straight through to a ForestMappingItemViewModel, so the dialog
 * keeps no copy of its own. The constructor fills the forest choices from the edited item plus the
 * managed domains XML in the AD extension settings. Credentials are kept as a UTF-16-declared
 * Credentials XML string built by NewCredentials and read back by TryDeserializeCredentials. The
 * GC host is either picked from a directory object dialog or typed, and both paths go through
 * GCManualValue.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.CommonDialogs;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels;
using Cyverex.PolicyManagerUI.Dialogs.GenericPicker.ViewModel;
using Cyverex.PolicyManagerUI.Dialogs.GenericPicker.ViewModel.Policy;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Screens.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;

namespace Cyverex.PolicyManagerUI.Dialogs.ForestMapping
{
    /// <summary>
    /// View model for the forest mapping dialog; Hwnd must be assigned before any command runs,
    /// because the commands use it to close the window or as the owner of child dialogs.
    /// </summary>
    public class ForestMappingVM : VMBase
    {
        private bool isEditMode;
        /// <summary>
        /// Prefix that NewCredentials always writes, so finding it in a value shows that the value
        /// is serialized credentials and not a plain string.
        /// </summary>
        private const string CredentialsXmlMarker = "<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials";
        /// <summary>
        /// Starts with a single "use default" entry whose empty Value matches an empty
        /// CredentialsValue.
        /// </summary>
        private List<PV> credentialsItems = new List<PV>() { new PV() { Name = Resources.ForestMapping_Dialog_Credentials_UseDefault, Value = String.Empty } };
        private string credentialsManualValue;
        /// <summary>
        /// Template used to rebuild gcItems whenever a typed GC name has no match.
        /// </summary>
        private List<PV> gcDefaultItems = new List<PV>() { new PV() { Name = Resources.ForestMapping_Dialog_GC_UseDefault, Value = String.Empty } };
        /// <summary>
        /// Holds its own "use default" entry with an empty Value, so an unset GC shows under that
        /// name.
        /// </summary>
        private ObservableCollection<PV> gcItems = new ObservableCollection<PV>() { new PV() { Name = Resources.ForestMapping_Dialog_GC_UseDefault, Value = String.Empty } };

        /// <summary>
        /// A null editedVal means add mode, and a fresh item is created; otherwise the given item
        /// is edited in place.
        /// </summary>
        public ForestMappingVM(ForestMappingItemViewModel editedVal)
        {
            Forests = new ObservableCollection<string>();
            isEditMode = editedVal != null;
            if (editedVal != null)
            {
                StoreItem = editedVal;
                // The edited forest is added first, so it stays selectable even if the managed
                // domain list no longer contains it.
                Forests.Add(StoreItem.Forest);
            }
            else
            {
                StoreItem = new ForestMappingItemViewModel();
            }


            var cm = RootNode.GetRootNode().CommunicationManager;
            string managedDomains = String.Empty;
            // A failure to read the settings is only logged, and the list then holds just the
            // edited forest, or nothing in add mode.
            try
            {
                var extSettings = cm.GetExtSettings("PM.Ext.AD");
                if (extSettings != null)
                {
                    var setv = extSettings.Find(s => s.Id == "AD_ManagedDomains");
                    if (setv != null && !String.IsNullOrWhiteSpace(setv.Val))
                    {
                        managedDomains = setv.Val;
                    }
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "ForestMappingVM()>>");
            }
            if (!String.IsNullOrWhiteSpace(managedDomains))
            {
                // Surrounding CR, LF and spaces are trimmed before parsing; forests already in the
                // list are skipped, so each name appears once.
                var doms = ManagedDomainsRootNode.FromXml(managedDomains.Trim('\r', '\n', ' '));
                if (doms != null && doms.Forests != null && doms.Forests.Count > 0)
                {
                    foreach (var dom in doms.Forests)
                    {
                        if (!Forests.Contains(dom.Forest))
                        {
                            Forests.Add(dom.Forest);
                        }
                    }
                }
            }

            // In add mode the first known forest is preselected; with no known forests, Forest
            // stays unset and OK stays disabled.
            if (editedVal == null && Forests.Count > 0)
            {
                Forest = Forests[0];
            }
        }

        public string Caption
        {
            get
            {
                return isEditMode ? Resources.ForestMapping_Dialog_Caption_Edit : Resources.ForestMapping_Dialog_Caption_Add;
            }
        }

        /// <summary>
        /// Dialog window that owns this view model; OK sets its DialogResult, and the child dialogs
        /// use it as their owner.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Every bound property writes straight into this item, so edits reach it as they are made
        /// and not when OK is pressed.
        /// </summary>
        public ForestMappingItemViewModel StoreItem { get; set; }

        public string Forest
        {
            get
            {
                return StoreItem.Forest;
            }
            set
            {
                StoreItem.Forest = value;
                Notify(() => Forest);
            }
        }

        /// <summary>
        /// User name taken from the stored credentials XML, or empty when the value is not
        /// credentials XML or cannot be parsed.
        /// </summary>
        public string CredentialsAlternateValue
        {
            get
            {
                if(!String.IsNullOrWhiteSpace(CredentialsValue) && CredentialsValue.IndexOf(CredentialsXmlMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (TryDeserializeCredentials(CredentialsValue, out string user, out string pass))
                    {
                        return user;
                    }
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Shown whenever the value contains the marker, even if parsing it then fails.
        /// </summary>
        public Visibility ShowCredentialsAlternateControl
        {
            get
            {
                if(CredentialsValue != null && CredentialsValue.IndexOf(CredentialsXmlMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The standard credentials control is hidden only when a user name could actually be read
        /// from the stored XML.
        /// </summary>
        public Visibility ShowCredentialsControl
        {
            get
            {
                if(!String.IsNullOrWhiteSpace(CredentialsAlternateValue))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public List<PV> CredentialsItems
        {
            get
            {
                return credentialsItems;
            }

            set
            {
                credentialsItems = value;
                Notify(() => CredentialsItems);
            }
        }

        /// <summary>
        /// Null is read as empty; the setter also raises change notices for the three properties
        /// computed from this value, which would otherwise not refresh.
        /// </summary>
        public string CredentialsValue
        {
            get
            {
                return StoreItem.Credentials ?? String.Empty;
            }
            set
            {
                StoreItem.Credentials = value;
                Notify(() => CredentialsValue);
                Notify(() => CredentialsAlternateValue);
                Notify(() => ShowCredentialsAlternateControl);
                Notify(() => ShowCredentialsControl);
            }
        }

        public string CredentialsManualValue
        {
            get
            {
                return credentialsManualValue;
            }
            set
            {
                credentialsManualValue = value;
                Notify(() => CredentialsManualValue);
            }
        }

        public ObservableCollection<PV> GCItems
        {
            get
            {
                return gcItems;
            }
            set
            {
                gcItems = value;
                Notify(() => GCItems);
            }
        }

        public string GCValue
        {
            get
            {
                return StoreItem.GC ?? String.Empty;
            }
            set
            {
                // Blank input is stored as null, so the item never keeps whitespace as a GC host.
                StoreItem.GC = String.IsNullOrWhiteSpace(value) ? null : value;
                Notify(() => GCValue);
            }
        }

        /// <summary>
        /// Maps between the text shown in the GC box and the stored GC value. Reading returns the
        /// Name of the item whose Value equals GCValue, or the raw value when none matches. Writing
        /// a name not in GCItems, such as "gc01", resets the list to the default entry plus a new
        /// "gc01" item and stores "gc01". Writing the default name matches its empty Value, so GC
        /// becomes null.
        /// </summary>
        public string GCManualValue
        {
            get
            {
                var val = GCItems.FirstOrDefault(a => a.Value == GCValue);
                return val == null ? GCValue : val.Name;
            }
            set
            {
                PV val = null;
                if(!String.IsNullOrWhiteSpace(value))
                {
                    val = GCItems.FirstOrDefault(a => a.Name == value);
                    if(val == null)
                    {
                        // Clearing before adding keeps at most one typed entry next to the
                        // defaults.
                        GCItems.Clear();
                        foreach(var defVal in gcDefaultItems)
                        {
                            GCItems.Add(defVal);
                        }
                        GCItems.Add(new PV() { Name = value, Value = value });
                    }
                }
                // Blank input leaves val null and passes the blank through, which GCValue stores
                // as null.
                GCValue = val == null ? value : val.Value;
            }
        }

        public string WebPortalUrl
        {
            get
            {
                return StoreItem.WebPortalUrl;
            }
            set
            {
                StoreItem.WebPortalUrl = value;
                Notify(() => WebPortalUrl);
            }
        }

        public string WebQueryId
        {
            get
            {
                return StoreItem.WebQueryId;
            }
            set
            {
                StoreItem.WebQueryId = value;
                Notify(() => WebQueryId);
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, IsOkEnabled);
            }
        }

        /// <summary>
        /// Forest, web portal URL and query id are required; credentials and GC may stay empty.
        /// </summary>
        public bool IsOkEnabled()
        {
            return !String.IsNullOrWhiteSpace(StoreItem.Forest) && !String.IsNullOrWhiteSpace(StoreItem.WebPortalUrl) && !String.IsNullOrWhiteSpace(StoreItem.WebQueryId);
        }

        public ICommand CredentialsCommand
        {
            get
            {
                // Opens the credentials dialog, filled from the current XML. An existing password
                // is never shown; the mask "********" stands in for it.
                return new RCommand(() =>
                {
                    string userName = null, userPassword = null;
                    if (!String.IsNullOrWhiteSpace(CredentialsValue) && CredentialsValue.IndexOf(CredentialsXmlMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The return value is ignored; on a parse failure the dialog simply opens
                        // with whatever was read before the failure.
                        TryDeserializeCredentials(CredentialsValue, out userName, out userPassword);
                    }
                    var dialog = new SpecifyCredentials() { Owner = Hwnd };
                    var vm = new SpecifyCredentialsViewModel() { Hwnd = dialog, UserName = userName, UserPassword = userPassword != null ? "********" : null };

                    dialog.DataContext = vm;
                    var result = dialog.ShowDialog();
                    if (result == true)
                    {
                        userName = vm.UserName;
                        // A blank user name clears the stored credentials entirely.
                        if (String.IsNullOrWhiteSpace(userName))
                        {
                            CredentialsValue = String.Empty;
                            CredentialsManualValue = String.Empty;
                            RemoveCredentials(credentialsItems);
                            Notify(() => CredentialsItems);
                        }
                        else
                        {
                            RemoveCredentials(credentialsItems);
                            // If the mask came back unchanged, the password was not edited, so the
                            // stored P attribute is reused as it is and not passed through
                            // EcDiffieHellman again.
                            var isNew = vm.UserPassword != "********";
                            CredentialsValue = NewCredentials(userName, isNew ? vm.UserPassword : userPassword, isNew);
                            CredentialsManualValue = String.Empty;
                            Notify(() => CredentialsItems);
                        }
                    }
                }, IsCredentialsCommandEnabled);
            }
        }

        /// <summary>
        /// Reads the U and P attributes of the first Credentials element. Any exception is logged
        /// and gives false, and an out value assigned before the failure keeps its value, so
        /// userName may be set even when the result is false.
        /// </summary>
        private static bool TryDeserializeCredentials(string creds, out string userName, out string password)
        {
            userName = null;
            password = null;
            try
            {
                using (var sr = new StringReader(creds))
                {
                    using (var xmlR = XmlReader.Create(sr))
                    {
                        xmlR.ReadToFollowing("Credentials");
                        xmlR.MoveToAttribute("U");
                        userName = xmlR.ReadContentAsString();
                        xmlR.MoveToAttribute("P");
                        password = xmlR.ReadContentAsString();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "[TryDeserializeCredentials failed]");
            }
            return false;
        }

        /// <summary>
        /// Drops every item whose Value holds serialized credentials; the index is stepped back
        /// after each removal so the item that shifts into that slot is not skipped.
        /// </summary>
        private static void RemoveCredentials(List<PV> items)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Value != null && items[i].Value.IndexOf(CredentialsXmlMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        items.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Credentials element with U and P attributes and prefixes the UTF-16
        /// declaration, so the result starts with CredentialsXmlMarker and is recognized by the
        /// checks above.
        /// </summary>
        private static string NewCredentials(string user, string password, bool isNew)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement) doc.AppendChild(doc.CreateElement("Credentials"));
            root.SetAttribute("U", user == null ? "" : user);
            var passStr = password == null ? "" : password;
            string pass = String.Empty;
            // A newly entered password is passed through EcDiffieHellman and marked with the
            // toencode attribute; a kept password is copied unchanged from the existing XML.
            if (isNew)
            {
                root.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                pass = Cyverex.PolicyManager.Common.DiffieHellman.EcDiffieHellman(passStr);
            }
            else
            {
                pass = password;
            }
            root.SetAttribute("P", pass);
            // OuterXml of this document holds only the element, so the declaration is added by
            // hand to match the marker.
            return $"<?xml version=\"1.0\" encoding=\"utf-16\"?>{doc.OuterXml}";
        }

        public bool IsCredentialsCommandEnabled()
        {
            return true;
        }

        /// <summary>
        /// Forest names offered to the user, built once in the constructor.
        /// </summary>
        public ObservableCollection<string> Forests { get; set; }

        public bool IsForestCommandEnabled()
        {
            return true;
        }

        public ICommand GCCommand
        {
            get
            {
                // Lets the user pick a domain-scope directory object and uses that object's
                // dNSHostName as the GC host.
                return new RCommand(() =>
                {
                    try
                    {
                        var dialog = new DirectoryObjectDialog
                        {
                            MultiSelect = false,
                            TargetComputer = null
                        };
                        dialog.AddScope(DirectoryScope.Domain, false, false, false, true, false, false, DirectoryObjectDialog.SelGroupType.Security);
                        //for dialog box to show up over Windows form
                        var owner = new Wpf32Window(Hwnd);
                        if (dialog.ShowDialog(owner) == DialogResult.OK)
                        {
                            // MultiSelect is off, so only the first selection is read.
                            var sel = dialog.Selections[0];
                            if (sel == null || String.IsNullOrWhiteSpace(sel.ADSPath))
                            {
                                return;
                            }

                            try
                            {
                                using (DirectoryEntry de = new DirectoryEntry(sel.ADSPath))
                                {
                                    // Only dNSHostName is loaded into the cache before it is read.
                                    de.RefreshCache(new[] { "dNSHostName" });
                                    var name = de.Properties["dNSHostName"].Value as string;
                                    // Assigning through GCManualValue adds the host to GCItems
                                    // when it is new and stores it as the GC value; a missing
                                    // attribute gives null, which clears GC.
                                    GCManualValue = name;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Directory lookup errors are shown to the user but not logged,
                                // unlike failures of the picker itself below.
                                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error,
                                    Resources.MessageBoxCaption, ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "[SelectDomain failed]");
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error,
                            Resources.MessageBoxCaption, ex.Message);
                    }
                }, IsGCCommandEnabled);
            }
        }

        public bool IsGCCommandEnabled()
        {
            return true;
        }
    }
}
