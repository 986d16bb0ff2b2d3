/*
 * Opens modal picker dialogs for Active Directory objects, Office 365 objects and users, directory
 * users, OU containers, administrative units and object properties, and turns the selection into a
 * string for a PowerShell parameter. Several methods follow one pattern: build an ObjectPickerView
 * and an ObjectPickerViewModel, give the view model the root node's ParentVM, link the owner, Hwnd
 * and DataContext, show the dialog modally, then find a chosen column by name in ColumnNames and
 * read that index from the selected row's Values. The object and container pickers return null on
 * cancel, so callers can tell cancellation apart from an empty selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using ICSharpCode.AvalonEdit.Folding;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using System.Xml.Schema;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

using Cyverex.PolicyManager.Common.AD;
using System.Security.Principal;
using System.DirectoryServices;
using System.Windows.Controls.Primitives;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Stateless helpers; the only shared state they touch is the root node's ParentVM and Hwnd,
    /// reached through RootNode.GetRootNode().
    /// </summary>
    internal static class PickersProvider { 

        /// <summary>
        /// Returns null if the dialog is not accepted, an empty string if nothing usable was
        /// selected, and otherwise the selected object's "Distinguished Name" column value.
        /// </summary>
        public static string ShowObjectMFPicker(Window hwnd, List<ComInfo> listAllCmdLets, List<PmExtension> listExtension)
        {         
            var selid = "SelectObject";
            var show_mode = "multiple";
            var result = "";
            bool DisableQuote = true;

            var isMultyMode = false;

            if (!string.IsNullOrWhiteSpace(show_mode))
            {
                // show_mode is a comma list, so "multiple" must appear as a whole item; with the
                // fixed value "multiple" this is true and the multi-value branch below runs.
                isMultyMode = show_mode.Split(',').Contains<string>("multiple");
            }

            var dialog = new CmdLetsUI.ObjectPickerView();
            var qrypid = "QueriesForSelectObjectPicker";
            // selid is fixed to "SelectObject", so the query id passed to the view model stays
            // "QueriesForSelectObjectPicker".
            if (selid == "SelectObject")
            {
                qrypid = "QueriesForSelectObjectPicker";
            }

            var vm = new CmdLetsUI.ObjectPickerViewModel("PM.Ext.AD", listAllCmdLets, listExtension, dialog, false, qrypid);
            vm.ParentVM = RootNode.GetRootNode().ParentVM;
            dialog.Owner = hwnd;
            vm.Hwnd = dialog;
            dialog.DataContext = vm;
            var resultd = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so a closed window (null) is treated the same as
            // Cancel (false).
            if (resultd != true) return null;

            if (vm.SelectedObjectIdentity != null)
            {
                var values = vm.SelectedObject;
                // Look in the return properties for the Distinguished name
                if (values?.Values != null)
                {
                    var strKey = "Distinguished Name";
                    if (selid == "SelectUsersEmails") strKey = "E-mail";
                    if (selid == "SelectComputer") strKey = "DNSHostName";

                    // The column is looked up by display name, and the bounds check guards against
                    // a missing column (-1) or a row with fewer values than columns.
                    var dn = vm.ColumnNames.IndexOf(strKey);
                    if (dn >= 0 && dn < values.Values.Count)
                    {
                        string dnString = values.Values[dn];
                        PM.GetLog().Trace(dnString);
                        if(!isMultyMode)
                            result = AddQuotes(QuoteDNForPS(dnString, DisableQuote), DisableQuote);
                        else
                        {
                            // Escaped semicolons are swapped for a temporary marker before
                            // splitting, so "a\;b;c" gives two entries, "a\;b" and "c", not three;
                            // the marker is then turned back into "\;", and surrounding newlines
                            // and spaces are trimmed.
                            var arr = (result??string.Empty).Replace("\\;", "^^~~@@").Split(';').Select(o=>o.Replace("^^~~@@", "\\;").Trim('\n', '\r', ' ')).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
                            var qDNstr = QuoteDNForPS(dnString, DisableQuote);
                            // Case-insensitive check, so a DN differing only in letter case is not
                            // added twice.
                            if (!arr.Contains(qDNstr, StringComparer.OrdinalIgnoreCase))
                                arr.Add(qDNstr);
                            // With DisableQuote true, AddQuotes returns the joined text unchanged,
                            // so no surrounding quotes are added.
                            result = AddQuotes(string.Join(";", arr), DisableQuote);
                        }
                            
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same flow as ShowObjectMFPicker but against the "Office365Ext" target, returning the
        /// "Mail" column of the selected row.
        /// </summary>
        public static string ShowO365ObjectMFPicker(Window hwnd, List<ComInfo> listAllCmdLets, List<PmExtension> listExtension)
        {
            var selid = "SelectObject";
            var show_mode = "multiple";
            var result = "";
            bool DisableQuote = true;

            var isMultyMode = false;

            if (!string.IsNullOrWhiteSpace(show_mode))
            {
                isMultyMode = show_mode.Split(',').Contains<string>("multiple");
            }

            var dialog = new CmdLetsUI.ObjectPickerView();
            var qrypid = "QueriesForGroupsObjPicker";
            // With selid fixed to "SelectObject", only the last of these checks matches, so the
            // query id ends as "QueriesForSelectObjectPicker".
            if (selid == "SelectUsers" || selid == "SelectUsersEmails")
            {
                qrypid = "QueriesForUserPicker";
            }

            if (selid == "SelectComputer")
            {
                qrypid = "QueriesForComputerPicker";
            }

            if (selid == "SelectObject")
            {
                qrypid = "QueriesForSelectObjectPicker";
            }

            var vm = new CmdLetsUI.ObjectPickerViewModel("Office365Ext", listAllCmdLets, listExtension, dialog, false, qrypid);
            vm.ParentVM = RootNode.GetRootNode().ParentVM;
            dialog.Owner = hwnd;
            vm.Hwnd = dialog;
            dialog.DataContext = vm;
            var resultd = dialog.ShowDialog();
            if (resultd != true) return null;

            if (vm.SelectedObjectIdentity != null)
            {
                var values = vm.SelectedObject;
                if (values?.Values != null)
                {
                    // Office 365 rows are identified by their mail address, not a distinguished
                    // name.
                    var strKey = "Mail";

                    var dn = vm.ColumnNames.IndexOf(strKey);
                    if (dn >= 0 && dn < values.Values.Count)
                    {
                        string dnString = values.Values[dn];
                        PM.GetLog().Trace(dnString);
                        if (!isMultyMode)
                            result = AddQuotes(QuoteDNForPS(dnString, DisableQuote), DisableQuote);
                        else
                        {
                            var arr = (result ?? string.Empty).Replace("\\;", "^^~~@@").Split(';').Select(o => o.Replace("^^~~@@", "\\;").Trim('\n', '\r', ' ')).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
                            var qDNstr = QuoteDNForPS(dnString, DisableQuote);
                            if (!arr.Contains(qDNstr, StringComparer.OrdinalIgnoreCase))
                                arr.Add(qDNstr);
                            result = AddQuotes(string.Join(";", arr), DisableQuote);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true with user set to the quoted DN of the chosen user, true with user left null
        /// when the selection has no ADSPath, and false on cancel or on any exception.
        /// </summary>
        public static bool ShowADUserPicker(Window hwnd, out string user)
        {
            user = null;
            try
            {
                var diag_dlg = new Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog()
                {
                    MultiSelect = false,
                    TargetComputer = null
                };
                // Limits the dialog to user objects in the forest scope.
                diag_dlg.AddScope(Cyverex.CommonUI.CommonDialogs.DirectoryScope.Forest, true, false, false, false, false, false,
                    Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.User);

                // Wpf32Window wraps the WPF window so the Windows Forms style dialog can use it as
                // its owner.
                if (diag_dlg.ShowDialog(new Cyverex.CommonUI.Wpf32Window(hwnd)) == System.Windows.Forms.DialogResult.OK)
                    {
                        var obj = diag_dlg.Selections[0];
                        if (obj == null || obj.ADSPath == null) return true;
                        var quotePath = true; 
                        // quotePath is true here, so the DN taken from the ADS path is escaped and
                        // wrapped for a double-quoted PowerShell string, unlike the object pickers
                        // above.
                        user = ParameterExtViewModel.AddQuotes(
                            ParameterExtViewModel.QuoteDNForPS(
                                ParameterExtViewModel.ExtractDN(obj.ADSPath), quotePath), quotePath);
                        return true;
                    }

            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "[ShowADUserPicker] failed");
                // The error is shown to the user as well as logged, and execution falls through to
                // return false.
                Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Error, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the selected user's UserPrincipalName and sets id to its ObjectId; the two
        /// columns are read on their own, so either can stay empty if its column is missing.
        /// Returns null on cancel.
        /// </summary>
        public static string ShowO365UserPicker(Window hwnd, List<ComInfo> listAllCmdLets, List<PmExtension> listExtension, out string id)
        {
            var selid = "SelectUsers";
            var show_mode = "multiple";

            var result = "";
            // id is cleared before the dialog opens, so it is an empty string on cancel or when no
            // row is chosen.
            id = "";

            var isMultyMode = false;
            if (!string.IsNullOrWhiteSpace(show_mode))
            {
                isMultyMode = show_mode.Split(',').Contains<string>("multiple");
            }

            var dialog = new CmdLetsUI.ObjectPickerView();
            var qrypid = "QueriesForGroupsObjPicker";
            if (selid == "SelectUsers" || selid == "SelectUsersEmails")
            {
                qrypid = "QueriesForUserPicker";
            }

            if (selid == "SelectComputer")
            {
                qrypid = "QueriesForComputerPicker";
            }

            if (selid == "SelectObject")
            {
                qrypid = "QueriesForSelectObjectPicker";
            }

            var vm = new CmdLetsUI.ObjectPickerViewModel("Office365Ext", listAllCmdLets, listExtension, dialog, false, qrypid);
            vm.ParentVM = RootNode.GetRootNode().ParentVM;
            dialog.Owner = hwnd;
            vm.Hwnd = dialog;
            dialog.DataContext = vm;
            var resultd = dialog.ShowDialog();
            if (resultd != true) return null;

            if (vm.SelectedObjectIdentity != null)
            {
                var values = vm.SelectedObject;
                if (values?.Values != null)
                {
                    var strKey = "UserPrincipalName";

                    var dn = vm.ColumnNames.IndexOf(strKey);
                    if (dn >= 0 && dn < values.Values.Count)
                    {
                        string dnString = values.Values[dn];
                        PM.GetLog().Trace("[ShowO365UserPicker] value: {0}", dnString);
                        // The value is returned raw, with no PowerShell quoting or escaping.
                        result = dnString;
                    }

                    strKey = "ObjectId";
                    dn = vm.ColumnNames.IndexOf(strKey);
                    if (dn >= 0 && dn < values.Values.Count)
                    {
                        string dnString = values.Values[dn];
                        PM.GetLog().Trace("[ShowO365UserPicker] Id: {0}", dnString);
                        id = dnString;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns (Id, DisplayName) of the chosen administrative unit, ("", "") when the dialog is
        /// accepted with nothing selected, and (null, null) on cancel.
        /// </summary>
        public static KeyValuePair<string, string> ShowAUContainerPicker(Window hwnd, List<ComInfo> listAllCmdLets, List<PmExtension> listExtension)
        {
            var AUId = new KeyValuePair<string, string>("", "");
            var globTargetComputer = "Office365Ext";
            var dialog = new CmdLetsUI.ObjectPickerView();
            var parentVM = RootNode.GetRootNode().ParentVM;
            // Splitting the literal on commas and taking the first item leaves
            // "administrativeUnit", so the query id is "AzureObjects_administrativeUnit".
            string qPid = "AzureObjects_" + "administrativeUnit".Split(',')[0];
            // Unlike the other pickers, this one passes the parent view model's DesignMode instead
            // of false.
            var vm = new CmdLetsUI.ObjectPickerViewModel(globTargetComputer, listAllCmdLets, listExtension, dialog, parentVM.DesignMode, qPid);
            vm.ParentVM = parentVM;
            dialog.Owner = hwnd;
            vm.Hwnd = dialog;
            dialog.DataContext = vm;
            var resultd = dialog.ShowDialog();
            if (resultd != true) return new KeyValuePair<string, string>(null, null);

            if (vm.SelectedObjectIdentity != null)
            {
                AUId = new KeyValuePair<string, string>(vm.SelectedObjectIdentity.Id, vm.SelectedObjectIdentity.DisplayName);
            }
            return AUId;
        }

        /// <summary>
        /// Opens the OU browser limited to containers and honouring excluded domains, then returns
        /// the chosen container's DN escaped for PowerShell, or null on cancel.
        /// </summary>
        public static string ShowADContainerPicker(Window hwnd)
        {
            var result = "";
            var initPath = "";
            var DisableQuote = true;
            // result starts empty, so initPath stays empty and the browser opens with no preset
            // path.
            if (!string.IsNullOrWhiteSpace(result)) initPath = ParameterExtViewModel.RemoveQuotes(result, DisableQuote);
            initPath = ParameterExtViewModel.UnEscapeDNFromPSString(initPath);
            // The two mode flags are combined as bits and cast back to the enum for the view
            // model.
            int state = (int)(OUBroserModeEnum.ContainersOnly | OUBroserModeEnum.UsedExcludedDomains);

            var dialog = new Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog.OUBrowserDialog();
            var vm = new Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog.OUBrowserDialogViewModel((OUBroserModeEnum)state, initPath);
            // An empty tree means every managed domain is excluded, so a warning is shown and null
            // is returned without opening the dialog.
            if (vm.Items == null || vm.Items.Count == 0)
            {
                Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Warning, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, Cyverex.PolicyManagerUI.Properties.Resources.AllmanageddomainsareexcludedIncludeatleastonedomainError);
                return null;
            }
                

            vm.InitialPath = initPath;
            vm.Hwnd = dialog;
            dialog.DataContext = vm;
            // The owner is the root node's window, not the hwnd argument.
            dialog.Owner = RootNode.GetRootNode().Hwnd;
            var resultd = dialog.ShowDialog();
            if (resultd != true) return null;
            result = ParameterExtViewModel.AddQuotes(ParameterExtViewModel.EscapeDNForPSString(vm.SelectedResult.Dn), DisableQuote); ;
            return result;
        }

        public static string ShowADPropertiesPicker(Window hwnd, string initValue)
        {
            // The option string names the AD user type, so GetPropertiesList returns that type's
            // properties.
            var valPickerOption = "#DataType~Microsoft.ActiveDirectory.Management.ADUser~~~";
            return ShowPropertiesPicker(hwnd, initValue, valPickerOption);
        }
        public static string ShowO365PropertiesPicker(Window hwnd, string initValue)
        {
            // Same option layout as the AD version but for the Graph user type, with
            // ExtensionAttribute1 to ExtensionAttribute15 also listed in the option.
            var valPickerOption = "#DataType~microsoft.graph.user~~ExtensionAttribute1,ExtensionAttribute2,ExtensionAttribute3,ExtensionAttribute4,ExtensionAttribute5,ExtensionAttribute6,ExtensionAttribute7,ExtensionAttribute8,ExtensionAttribute9,ExtensionAttribute10,ExtensionAttribute11,ExtensionAttribute12,ExtensionAttribute13,ExtensionAttribute14,ExtensionAttribute15~";
            return ShowPropertiesPicker(hwnd, initValue, valPickerOption);
        }

        /// <summary>
        /// Returns the dialog's ResultString when accepted and initValue unchanged otherwise, so
        /// cancelling keeps the current value.
        /// </summary>
        public static string ShowPropertiesPicker(Window hwnd, string initValue, string valPickerOption)
        {
            var result = initValue;

            var namedPropertyDics = new Dictionary<string, string>
            {
            };

            List<string> valid_properties = new List<string>(namedPropertyDics.Keys);
            List<string> includedProps = new List<string>();

            if (!string.IsNullOrWhiteSpace(initValue))
            {
                // initValue is a comma list; entries are trimmed and bare "*" entries are dropped,
                // so "Name, *, Mail" gives Name and Mail.
                var str_props = initValue.Split(',').Select(s => s.Trim()).Where(s => s != "*").ToList();
                foreach (var str_prop0 in str_props)
                {
                    if (string.IsNullOrWhiteSpace(str_prop0)) continue;

                    var str_prop = str_prop0;

                    // An entry containing "~" is kept only if at least one "~" segment is not "*";
                    // "a~*" is kept, "*~*" is dropped.
                    if (str_prop.IndexOf('~') != -1)
                    {
                        // if sting has inner selected properties
                        if (str_prop.Split('~').Select(s => s.Trim()).Where(s => s != "*").ToArray<string>().Count<string>() > 0)
                        {
                            includedProps.Add(str_prop);
                        }
                    }
                    else
                    {
                        includedProps.Add(str_prop);
                    }
                }
            }

            // The list from the communication manager replaces the empty dictionary-based list
            // above.
            valid_properties = RootNode.GetRootNode().ParentVM.CommunicationManager.GetPropertiesList(Guid.Empty, valPickerOption, "");
            // When the service returns nothing, the already selected properties become the
            // choices, so the dialog still shows them.
            if (!valid_properties.Any() && includedProps.Any())
            {
                valid_properties = includedProps;
            }

            valid_properties = valid_properties.Where(s => (!string.IsNullOrWhiteSpace(s))).ToList();
            includedProps = includedProps.Where(s => (!string.IsNullOrWhiteSpace(s))).ToList();

            // Adds selected properties the service did not list, compared case-insensitively, so
            // the dialog can show every current selection.
            foreach (var p in includedProps)
            {
                if (!valid_properties.Contains(p, StringComparer.OrdinalIgnoreCase))
                {
                    valid_properties.Add(p);
                }
            }

            var properties_dlg = new Cyverex.PolicyManagerUI.View.PropertyPickerDlg();
            properties_dlg.Owner = hwnd;
            // The HashSet drops exact duplicates; case variants already present were skipped by
            // the loop above.
            var vm = new Cyverex.PolicyManagerUI.View.PropertyPickerViewModel(new HashSet<string>(valid_properties), includedProps)
            {
                SingleSelectMode = true,
                Caption = "Select Properties",
            };
            properties_dlg.DataContext = vm;
            vm.Hwnd = properties_dlg;
            if (properties_dlg.ShowDialog() == true)
            {
                result = vm.ResultString;
            }
            return result;
        }

        /// <summary>
        /// With ignore false, "abc" becomes "\"abc\"", blank input becomes an empty string, and
        /// text that already starts or ends with a double quote is returned as is.
        /// </summary>
        public static string AddQuotes(string str, bool ignore)
        {
            if (ignore) return str;
            if (string.IsNullOrWhiteSpace(str)) return string.Empty;
            if (str.StartsWith("\"") || str.EndsWith("\"")) return str;
            return string.Format("\"{0}\"", str);
        }

        /// <summary>
        /// Blank input is returned unchanged. An escaped "\/" always becomes "/". When quoting is
        /// enabled, double quotes and backticks are also doubled and dollar signs escaped for a
        /// double-quoted PowerShell string, for example a"b becomes a""b.
        /// </summary>
        public static string QuoteDNForPS(string inputStr, bool DisableQuote)
        {
            if (string.IsNullOrWhiteSpace(inputStr))
            {
                return inputStr;
            }

            if (DisableQuote)
            {
                return inputStr.Replace("\\/", "/");
            }
            else
            {
                // Now  quote the output 
                return inputStr.Replace("\"", "\"\"").Replace("`", "``").Replace("$", "`$").Replace("\\/", "/");
            }
        }
    }
}
