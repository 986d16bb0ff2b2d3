/*
 * Gives a parameter its value pickers. Each picker loads its choices on a background task, then
 * continues on the captured UI synchronization context to show a modal dialog and write the choice
 * back into Value. The rule and report pickers store one selection as XML holding an Id and
 * DisplayName, and they preselect by parsing the current Value. The directory object picker either
 * replaces Value or appends to a list separated by commas or semicolons. Because the continuations
 * use TaskScheduler.FromCurrentSynchronizationContext, these methods must be started from the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class ParameterExtViewModel : INotifyPropertyChanged
    {
        private void RulePickerValue(string valuePickerOptions)
        {
            var picker = PickerHelper.ParseString(valuePickerOptions);

            // The background task fills ruleList and the continuation reads it. ContinueWith runs
            // only after the task has finished, so the two never touch the list at the same time.
            var ruleList = new List<PSQueryPolicyRule>();

            Task.Factory.StartNew(() =>
            {
                foreach (var rule in RootNode.GetAllRulesCache(null))
                {
                    var templateId = rule.GetTemplateRuleId().ToString();
                    // Exclusion is checked first, so a rule id listed in both Exclude and Include
                    // is skipped. All id comparisons ignore case.
                    if (picker.Exclude == null || !picker.Exclude.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, rule.RuleId.ToString())))
                    {
                        // A rule is kept when its id is in Include, or when RuleTemplates names
                        // either its id or its template rule id. The else-if chain adds each rule
                        // at most once.
                        if (picker.Include != null && picker.Include.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, rule.RuleId.ToString())))
                            ruleList.Add(rule);
                        else if (picker.RuleTemplates.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, rule.RuleId.ToString())))
                            ruleList.Add(rule);
                        else if (picker.RuleTemplates.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a, templateId)))
                            ruleList.Add(rule);
                    }
                }
            }).ContinueWith(x =>
            {
                // Maps rule id to rule name for the dialog, with case-insensitive keys.
                // ToDictionary throws if two kept rules share an id.
                var listIncludeRules = ruleList.ToDictionary(a => a.RuleId.ToString(), a => a.Name, StringComparer.OrdinalIgnoreCase);

                var initialSelection = new List<string>();
                string curStr = null;
                // Value is expected to hold the XML written below. Content that cannot be parsed
                // is only logged and leaves nothing preselected.
                try
                {
                    if (!string.IsNullOrWhiteSpace(Value?.ToString()))
                        curStr = GroupObjectHolder.FromXml(Value?.ToString()).Id;
                }
                catch (Exception e)
                {
                    PM.GetLog().Trace(e, @"[RulePickerValue failed]");
                }
                // If the stored id is not among the filtered rules, it is added with the id as its
                // own label. This lets the dialog still show the current choice as selected.
                if (curStr != null)
                {
                    if (!listIncludeRules.ContainsKey(curStr))
                        listIncludeRules[curStr] = curStr;
                    initialSelection.Add(curStr);
                }

                // In single-select mode ResultString carries one chosen id.
                var vm = new PropertyPickerViewModel(listIncludeRules, initialSelection)
                {
                    Caption = @"License Optimization models",
                    SingleSelectMode = true,
                    BottomTextVisibility = Visibility.Hidden
                };

                var dlg = new PropertyPickerDlg
                {
                    Owner = Hwnd,
                    DataContext = vm
                };
                vm.Hwnd = dlg;

                var dRet = dlg.ShowDialog();

                // ShowDialog returns a nullable bool. Only an explicit true writes Value;
                // cancelling leaves it unchanged.
                if (dRet != null && dRet == true)
                {
                    string displayName = null;
                    // An id missing from the dictionary leaves displayName null, so the stored
                    // DisplayName becomes empty.
                    if (!string.IsNullOrWhiteSpace(vm.ResultString))
                        listIncludeRules.TryGetValue(vm.ResultString, out displayName);

                    var groupObjectHolder = new GroupObjectHolder()
                    {
                        Id = vm.ResultString ?? string.Empty,
                        DisplayName = displayName ?? string.Empty
                    };
                    // For example, choosing id X named "Model A" stores Id X and DisplayName
                    // "Model A". The next opening parses Id X back to preselect it.
                    Value = groupObjectHolder.ToXml();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ADMFSelect(string type, string valuePickerOptions)
        {
            bool multiple = false;

            if (!string.IsNullOrWhiteSpace(valuePickerOptions))
            {
                string opt = valuePickerOptions;
                // The options must contain the exact token "multiple": the match is case-sensitive
                // and untrimmed. For example, "single,multiple" gives true, while "x, multiple"
                // gives false because of the leading space.
                multiple = opt.Split(',').Contains("multiple");
            }

            // Assigned through an out argument inside the task and read in the continuation, after
            // the task is done.
            string error = string.Empty;

            // This try covers only setting up the tasks. Exceptions thrown inside the task are
            // captured and surface as x.IsFaulted in the continuation.
            try
            {
                List<PmExtension> listExtension = new List<PmExtension>();
                List<ComInfo> listAllCmdLets = new List<ComInfo>();
                Task.Factory.StartNew(() =>
                {
                    RootNode.GetRootNode().ParentVM.IsBusy = true;
                    listExtension = RootNode.GetModulesInformation(CommunicationManager);

                    // Only the extension with id "PM.Ext.AD" is kept. RemoveAll then drops it when
                    // it lacks commands, object picker commands or a group settings definition, so
                    // the list can end up empty.
                    listExtension = listExtension.Where(ext => ext.Id == "PM.Ext.AD").ToList();

                    listExtension.RemoveAll(
                       p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);

                    listAllCmdLets = CmdLetCache.GetAllCmdLets(CommunicationManager, false, out error);
                    listExtension.Sort(ActionListModel.Compare);
                }
                ).ContinueWith(x =>
                {
                    // The busy flag is cleared before the fault check, so it is reset on every
                    // outcome.
                    RootNode.GetRootNode().ParentVM.IsBusy = false;
                    if (x.IsFaulted)
                    {
                        // On a fault the dialog is not shown.
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        string msg = string.Format(Resources.Error_loadCommands, error);
                        // Stored status is keyed by the message resource. A saved OK result
                        // suppresses this warning. A load error is only reported, and the picker
                        // still opens.
                        Status status = DoNotShowStatus.Get(Resources.Error_loadCommands);
                        if (status.MbResult != MessageBoxResult.OK)
                        {
                            var result = FlatMessageBoxViewModel.ShowChecked(
                               Hwnd ?? Application.Current.MainWindow,
                               MessageBoxType.Warning,
                               Resources.MessageBoxCaption,
                               CommunicationMgr.LimitText(msg),
                               out var doNotShowAgainChecked);

                            // The choice is saved only when the do-not-show box was ticked.
                            if (doNotShowAgainChecked)
                                DoNotShowStatus.Set(Resources.Error_loadCommands,
                                   new Status() { IsChecked = doNotShowAgainChecked, MbResult = result });
                        }
                    }

                    ObjectPickerView view = new ObjectPickerView();
                    // The query configuration follows the type. SelectUsers and SelectUsersEmails
                    // use the user queries, SelectComputer the computer queries, and SelectObject
                    // its own. Any other type falls back to the group queries.
                    string configFileName = @"QueriesForGroupsObjPicker";
                    if (type == "SelectUsers" || type == "SelectUsersEmails")
                    {
                        configFileName = "QueriesForUserPicker";
                    }
                    if (type == "SelectComputer")
                    {
                        configFileName = "QueriesForComputerPicker";
                    }
                    if (type == "SelectObject")
                    {
                        configFileName = "QueriesForSelectObjectPicker";
                    }

                    ObjectPickerViewModel vm = new ObjectPickerViewModel("PM.Ext.AD", listAllCmdLets, listExtension, view, false, configFileName);
                    vm.ParentVM = RootNode.GetRootNode().ParentVM;
                    view.Owner = Hwnd;
                    vm.Hwnd = view;
                    view.DataContext = vm;
                    var dRet = view.ShowDialog();

                    if (dRet != null && dRet == true)
                    {
                        if (vm.SelectedObjectIdentity != null)
                        {
                            var selValue = vm.SelectedObject;
                            if (selValue?.Values != null)
                            {
                                // The column read from the chosen row depends on the type: E-mail
                                // for SelectUsersEmails, DNSHostName for SelectComputer, and
                                // Distinguished Name otherwise.
                                var colName = @"Distinguished Name";
                                if (type == "SelectUsersEmails") colName = "E-mail";
                                if (type == "SelectComputer") colName = "DNSHostName";

                                var selOffset = vm.ColumnNames.IndexOf(colName);
                                // If that column is absent or the row is too short, Value is left
                                // unchanged.
                                if (selOffset >= 0 && selOffset < selValue.Values.Count)
                                {
                                    var selValueValue = selValue.Values[selOffset];
                                    PM.GetLog().Trace(selValueValue);

                                    // In single mode the quoted selection replaces Value outright.
                                    if (!multiple)
                                        Value = AddQuotes(QuoteDNForPS(selValueValue, DisableQuote), DisableQuote);
                                    else if (type == "SelectUsersEmails")
                                    {
                                        // Semicolons are turned into commas. Escaped commas are
                                        // hidden behind a placeholder during the split and then
                                        // restored. Entries are trimmed and blanks dropped. For
                                        // example, "a@x;b@x" plus "c@x" yields a@x, b@x and c@x
                                        // joined by commas.
                                        var uList = (((string)Value)
                                           ?? string.Empty).Replace(";", ",").Replace("\\,", @"^^~~@@").Split(',')
                                           .Select(o => o.Replace("^^~~@@", "\\,").Trim(' ', '\n', '\r')).Where(
                                              o => !string.IsNullOrWhiteSpace(o)).ToList();
                                        var curVal = QuoteDNForPS(selValueValue, DisableQuote);
                                        // Duplicates are found ignoring case, and the entry
                                        // already in the list is kept.
                                        if (!uList.Contains(curVal, StringComparer.OrdinalIgnoreCase))
                                            uList.Add(curVal);
                                        Value = AddQuotes(string.Join(",", uList),
                                           DisableQuote);
                                    }
                                    else
                                    {
                                        // Other types use semicolons, with "\;" protected the same
                                        // way. For example, "CN=A;CN=B" plus "CN=C" becomes
                                        // "CN=A;CN=B;CN=C".
                                        var uList = (((string)Value)
                                           ?? string.Empty).Replace("\\;", @"^^~~@@").Split(';')
                                           .Select(o => o.Replace("^^~~@@", "\\;").Trim(' ', '\n', '\r')).Where(
                                              o => !string.IsNullOrWhiteSpace(o)).ToList();
                                        var curVal = QuoteDNForPS(selValueValue, DisableQuote);
                                        if (!uList.Contains(curVal, StringComparer.OrdinalIgnoreCase))
                                            uList.Add(curVal);
                                        Value = AddQuotes(string.Join(";", uList),
                                           DisableQuote);
                                    }

                                    // The combo text and picker listeners receive the final string
                                    // only when a value was actually written.
                                    UpdateComboText((string)Value);
                                    NotifyPickerListeners((string)Value);
                                }
                            }
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Resources.MessageBoxCaption, ex.Message);
            }
        }

        private void MsGraphReportPickerValue(string valuePickerOptions)
        {
            var picker = PickerHelper.ParseString(valuePickerOptions);

            List<MsGraphReportItem> items = new List<MsGraphReportItem>();
            // The rule context is RefRule's id when one is set. Otherwise, for the context-aware
            // report source, it is the ID of the selected retention policy. If neither applies it
            // stays Guid.Empty.
            Guid thisRule = Guid.Empty;

            string paramVal = null;

            var pickerInfo = PickerHelper.ParseString(valuePickerOptions);
            if (RefRule != null)
                thisRule = RefRule.BaseRule.RuleId;

            else if (pickerInfo.SourceType == PropertyPickerInfoType.MsGraphReportsWithContext)
            {
                var hwndDataContext = RootNode.GetRootNode().ParentVM.SelItem as RetentionPolicy;
                if (hwndDataContext != null)
                    thisRule = hwndDataContext.ID;
            }

            // The command id comes from RefCommand, or else from the command selected in an open
            // AddEditExtCommand dialog. When one is found, it is sent with the current parameter
            // values as XML; otherwise paramVal stays null.
            var commandId = RefCommand?.ExtCommandID ?? ((Hwnd as AddEditExtCommand)?.DataContext as AddEditExtCmdLetViewModel)?.SelectedCommand?.ExtCommandId;
            if (commandId != null)
            {
                var ctx = new CommandPickerParameterContext()
                {
                    CommandId = commandId,
                    CommandVarVals = GetPsCmdParameters()
                };

                paramVal = ctx.ToXml();
            }

            // Here the busy flag is raised on the UI thread before the task starts, and it is
            // cleared first thing in the continuation.
            RootNode.GetRootNode().ParentVM.IsBusy = true;
            Task.Factory.StartNew(() =>
            {
                // Each returned string is JSON for one report item. A null list yields an empty
                // dialog.
                var lst = RootNode.GetRootNode().ParentVM.CommunicationManager.GetPropertiesList(thisRule,
                   valuePickerOptions, paramVal);

                if (lst != null)
                {
                    foreach (var s in lst)
                    {
                        var m = JsonConvert.DeserializeObject<MsGraphReportItem>(s);
                        items.Add(m);
                    }
                }
            }
            ).ContinueWith(x =>
            {
                RootNode.GetRootNode().ParentVM.IsBusy = false;
                // Report Path is the key and DisplayName the label, matched ignoring case.
                // ToDictionary throws if two items share a Path.
                var includeDict = items == null
                   ? new Dictionary<string, string>()
                   : items.ToDictionary(a => a.Path, a => a.DisplayName,
                      StringComparer.OrdinalIgnoreCase);


                var initialSelection = new List<string>();
                string curStr = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(Value?.ToString()))
                        curStr = GroupObjectHolder.FromXml(Value?.ToString()).Id;
                }
                catch (Exception e)
                {
                    PM.GetLog().Trace(e, @"[MsGraphReportPickerValue failed]");
                }

                // As in the rule picker, a stored id missing from the list is shown under its own
                // id so that it stays preselected.
                if (curStr != null)
                {
                    if (!includeDict.ContainsKey(curStr))
                        includeDict[curStr] = curStr;
                    initialSelection.Add(curStr);
                }

                var vm = new PropertyPickerViewModel(includeDict, initialSelection)
                {
                    Caption = "Select report",
                    SingleSelectMode = true,
                    BottomTextVisibility = Visibility.Hidden
                };

                var dlg = new PropertyPickerDlg
                {
                    Owner = Hwnd,
                    DataContext = vm
                };
                vm.Hwnd = dlg;

                var dRet = dlg.ShowDialog();

                if (dRet != null && dRet == true)
                {
                    string displayName = null;
                    if (!string.IsNullOrWhiteSpace(vm.ResultString))
                        includeDict.TryGetValue(vm.ResultString, out displayName);

                    var groupObjectHolder = new GroupObjectHolder()
                    {
                        Id = vm.ResultString ?? string.Empty,
                        DisplayName = displayName ?? string.Empty
                    };
                    // Uses the same Id and DisplayName XML format as the rule picker, so the
                    // parsing above can read it back.
                    Value = groupObjectHolder.ToXml();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }


        /// <summary>
        /// Backticks are doubled before dollar signs are escaped, so the backtick added for a
        /// dollar is not doubled again. For example, a$b`c becomes a`$b``c.
        /// </summary>
        public static string QuoteDNForPS(string inputStr, bool DisableQuote)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(inputStr))
                return inputStr;
            if (DisableQuote)
                return inputStr.Replace(@"\/", "/");
            // Doubling each quote and backtick and escaping each dollar sign keeps the text
            // literal inside a PowerShell double-quoted string, and "\/" is reduced to "/".
            // For example, CN=A"B becomes CN=A""B. With DisableQuote set, only the slash is changed.
            return inputStr.Replace("\"", "\"\"").Replace("`", "``").Replace("$", "`$").Replace(@"\/", "/");
        }

        /// <summary>
        /// The escaped dollar is restored before doubled backticks are halved. For example, a`$b``c
        /// becomes a$b``c and then a$b`c. Because every slash is escaped, a plain "/" in the
        /// original text also comes back as "\/".
        /// </summary>
        private static string UnQuoteDNForPS(string inputStr, bool DisableQuote)
        {
            if (string.IsNullOrWhiteSpace(inputStr))
                return inputStr;
            if (DisableQuote)
                return inputStr.Replace("/", @"\/");
            // This reverses QuoteDNForPS: escaped dollar signs, doubled quotes and backticks become
            // single again, and every "/" is escaped back to "\/".
            return inputStr.Replace("\"\"", "\"").Replace("`$", "$").Replace("``", "`").Replace("/", @"\/");
        }

        public ICommand ValuePickerCommand
        {
            get
            {
                // Each read of the property returns a new command whose can-execute check always
                // returns true.
                return new RCommand(() =>
                {
                    var cfg = RootNode.GetRootNode().ParentVM;
                    // Only the FormOptimizationParametersXml parameter is gated. When the root
                    // view model exists and HasNotOnlyTrialModules("") is false, an information
                    // message is shown and no picker opens.
                    if (Name == "FormOptimizationParametersXml" && cfg != null && cfg.HasNotOnlyTrialModules("") == false)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, @"This functionality requires product subscription license. Please, contact Daltator Sales team.");
                        return;
                    }

                    // In every other case the work is dispatched with the picker kind and its
                    // option string.
                    PickerCommand(ValuePicker, ValuePickerOption);
                }, () =>
                {
                    return true;
                });
            }
        }
    }
}
