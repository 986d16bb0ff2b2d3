/*
 * Adds view-model members to the PSQueryPolicy tree item for editing a query rule. There are two
 * lazily built action lists over the rule's RelatedRulesToRun and ActionCommands, and a page of
 * web action rules. That page keeps AllowedActionWebRules, one row per id in the rule's
 * ReusableActions, shown through WebRulesView and filtered by FilterString; AddRuleById builds
 * each row from the rule and module caches read through ParentVM.CommunicationManager. The add,
 * remove, separator, up/down and reset commands change the rows and the id list together, and
 * ReOrderRulesInRule rewrites the ids from the row order, so both must keep the same positions.
 * Other commands select a referenced rule in the tree, delete a referenced rule or group on the
 * server, or create a new rule through a wizard.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Helpers;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Helpers;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml;

namespace Cyverex.PolicyManagerUI
{
    public partial class PSQueryPolicy : RetentionPolicy ,  IDataGridSelectedItems
    {
        private static List<string> _utilsForms = new List<string>();

        /// <summary>
        /// Static, so every instance shares these two brush objects.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
        private static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        private static List<ExtSetVal> _emptyListVals = new List<ExtSetVal>();

        /// <summary>
        /// Public and static, so the same two rule ids are seen by every instance and by any code
        /// that reads this field.
        /// </summary>
        public static Guid[] CustomOutputRules = new Guid[] {SharedGuids.NotifyRulesErrorsRule, SharedGuids.Office365LicenseQuotaReport};

        #region CommandsAction

        /// <summary>
        /// Returns the action list model for the rule's RelatedRulesToRun commands, shown with
        /// post-action, run-rule and rules-after-rules modes.
        /// </summary>
        public ActionListModel RelatedRulesToRunActionsList
        {
            get
            {
                // A null list is replaced with an empty one on the rule itself first, so the model
                // is always given a list the rule also holds.
                if (((PSQueryPolicyRule)_rule).RelatedRulesToRun == null)
                {
                    ((PSQueryPolicyRule)_rule).RelatedRulesToRun = new List<CmdLetCommand>();
                }

                // Built on first access only; later calls return the same model even if the rule's
                // list is replaced afterwards.
                if (_relatedRulesToRunActionsList == null)
                {
                    var relatedRules = ((PSQueryPolicyRule)_rule).RelatedRulesToRun;
                    _relatedRulesToRunActionsList =
                        new ActionListModel(ref relatedRules,
                                            this,
                                            WorkModeEnum.ShowPostActions | WorkModeEnum.ShowRunRuleCommand| WorkModeEnum.ShowRulesAfterRules)
                        {
                            Hwnd = Hwnd,
                            ParentVM = ParentVM
                        };
                    // Double-clicking a row in this list goes through GoToRule instead of opening
                    // an editor.
                    _relatedRulesToRunActionsList.ListDblClick += GoToRule;
                }

                return _relatedRulesToRunActionsList;
            }
        } 
        /// <summary>
        /// Same lazy pattern as RelatedRulesToRunActionsList, but over ActionCommands and in the
        /// plain actions mode.
        /// </summary>
        public ActionListModel ActionsList
        {
            get
            {
                if (((PSQueryPolicyRule)_rule).ActionCommands == null)
                {
                    ((PSQueryPolicyRule)_rule).ActionCommands = new List<CmdLetCommand>();
                }

                if (_actionsList == null)
                {
                    var actionCommands = ((PSQueryPolicyRule)_rule).ActionCommands;
                    _actionsList =
                        new ActionListModel(ref actionCommands,
                                            this,
                                            WorkModeEnum.ShowActions)
                        {
                            Hwnd = Hwnd,
                            ParentVM = ParentVM
                        };
                    // Here a double-click is handled by the model's own edit handler.
                    _actionsList.ListDblClick += _actionsList.EditDblLick;
                }

                return _actionsList;
            }
        }

        #endregion


        #region Web Rules Page

        /// <summary>
        /// One row of the web action rules grid. Extension holds a module name and Label holds the
        /// rule's labels joined with commas.
        /// </summary>
        public  class AvaliableWebActionRule : VMBase
        {
            public AvaliableWebActionRule()
            {
                
            }
            public String  RuleName { get; set; }
            public String Extension { get; set; }
            public Guid  RuleId { get; set; }

            public String Description { get; set; }
            public string Label { get; set; }
        }


        /// <summary>
        /// Appends a separator row marked by SharedGuids.DelimiterId. Extension and Label are set
        /// to empty strings rather than null because RulesFilter calls IndexOf on them.
        /// </summary>
        private void AddSeparator()
        {
              AllowedActionWebRules.Add(new AvaliableWebActionRule()
            {
                RuleName = "-------------------------------",
                Extension = "",
                RuleId = SharedGuids.DelimiterId,
                Description = "",
                Label = ""
            });
        }

        /// <summary>
        /// Appends one row for ruleId and does not touch ReusableActions. An id that is missing
        /// from the rules cache is recorded in toDeleteList, when one is given, and no row is
        /// added.
        /// </summary>
        private void AddRuleById(Guid ruleId, List<Guid> toDeleteList)
        {
            if (ruleId == SharedGuids.DelimiterId)
            {
                AddSeparator();
            }
            else
            {
                List<PmExtension> modulesinformation = RootNode.GetModulesInformation(ParentVM.CommunicationManager);
                List<PSQueryPolicyRule> allrules =  RootNode.GetAllRulesCache(ParentVM.CommunicationManager);

                // The lookup uses the rules cache, so a rule unknown to that cache counts as
                // missing here.
                var fnd = allrules.Find(r => r.RuleId == ruleId);

                if (fnd == null)
                {
                    if (toDeleteList != null)
                    {
                        toDeleteList.Add(ruleId);
                    }
                    return;
                }
                else
                {
                    string extension = string.Empty;

                    // Extension stays empty when the rule has no SourceExtId or when no module in
                    // the module list has that id.
                    if (!string.IsNullOrWhiteSpace(fnd.SourceExtId))
                    {
                        var am = modulesinformation.Find(e => e.Id == fnd.SourceExtId);
                        if (am != null)
                        {
                            extension = am.Name;
                        }
                    }

                    string sel = string.Empty;

                    if (fnd.Labels != null)
                    {
                        // For example, labels "Mail" and "Archive" give "Mail,Archive", which
                        // RulesFilter can then match on either word.
                        sel = string.Join(",", fnd.Labels);
                    }

                    AllowedActionWebRules.Add(new AvaliableWebActionRule()
                    {
                        RuleName = fnd.Name,
                        Extension = extension,
                        RuleId = ruleId,
                        Description = fnd.Description,
                        Label = sel
                    });
                }
            }
        }
 

        /// <summary>
        /// Each row is meant to sit at the same position as its id in the rule's ReusableActions;
        /// RemoveCommand removes from both by index and relies on this.
        /// </summary>
        public MTObservableCollection<AvaliableWebActionRule> AllowedActionWebRules { get; set; }

        public ICommand AddSeparatorCommand
        {
            get
            {
                // The separator is added as the last row, and the rule's id list is then rebuilt
                // so that it ends with DelimiterId as well.
                return new RCommand(() =>
                {
                    this.AddSeparator();
                    this.ReOrderRulesInRule();
                }, () => true);
            }
        }

        /// <summary>
        /// The id list that ResetDefaultCommand restores and that CanResetDefault compares against.
        /// </summary>
        private List<Guid> _lstwebActions { get; set; }

        /// <summary>
        /// Enabled only for WebPage rules whose current ids differ from the defaults. The ids are
        /// compared as comma-joined strings, so order counts: defaults [A,B] against current [B,A]
        /// enables the reset.
        /// </summary>
        private bool CanResetDefault()
        {
            if (_lstwebActions != null)
            {
                if (this.BaseRule.Type == RuleTypeHandleEnum.WebPage)
                {
                    var webrules = string.Join(",", _lstwebActions);
                    var currentrules = string.Join(",", ((PSQueryPolicyRule)this.BaseRule).ReusableActions);
                    return !webrules.Equals(currentrules, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        public ICommand ResetDefaultCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // A new list is built from the defaults, so later edits to ReusableActions do
                    // not change _lstwebActions.
                    if (_lstwebActions != null)
                    {
                        ((PSQueryPolicyRule)this.BaseRule).ReusableActions = new List<Guid>(_lstwebActions);

                        if (this.BaseRule.Type == RuleTypeHandleEnum.WebPage)
                        {
                            var toDeleteList = new List<Guid>();

                            if (((PSQueryPolicyRule)this.BaseRule).ReusableActions == null)
                            {
                                ((PSQueryPolicyRule)this.BaseRule).ReusableActions = new List<Guid>();
                            }
                            // The rows are rebuilt from scratch so that they follow the restored
                            // id order exactly.
                            AllowedActionWebRules.Clear();

                            // The loop runs over a copy because ids may be removed from the list
                            // below.
                            foreach (var r in ((PSQueryPolicyRule)this.BaseRule).ReusableActions.ToList())
                            {
                                this.AddRuleById(r, toDeleteList);
                            }

                            if (toDeleteList.Count > 0)
                            {
                                foreach (var t in toDeleteList)
                                {
                                    // List<Guid>.Find returns Guid.Empty when nothing matches, so
                                    // a non-empty result means the id is still present. Remove
                                    // then deletes its first occurrence.
                                    var fnd = ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Find(z => z == t);

                                    if (fnd != Guid.Empty)
                                    {
                                        ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Remove(fnd);
                                    }
                                }
                            }
                            Notify(string.Empty);
                        }
                    }
                }, CanResetDefault);
            }
        }

        public ICommand AddCommand
        {
            get
            {
                // Finds the web business rules container under Settings and opens a rule picker
                // over its Action-filtered rules. It returns quietly if any node on that path is
                // missing, if the dialog is cancelled, or if nothing is picked.
                return new RCommand(() =>
                {

                    try
                    {
                        BusinessRules actions = null;
                        // The path followed is root, then SettingsContrainer, then
                        // WebBusinessRulesContrainer, then the BusinessRules child whose Filter is
                        // WebFilter.Action; at each step the first match is used.
                        var rt = RootNode.GetRootNode();

                        if (rt != null && rt.Children != null)
                        {
                            var sc = rt.Children.OfType<SettingsContrainer>().Select(i => i).FirstOrDefault();


                            if (sc != null)
                            {
                                var wbr = sc.Children.OfType<WebBusinessRulesContrainer>().Select(i => i).FirstOrDefault();

                                if (wbr != null && wbr.Children != null)
                                {
                                    actions = wbr.Children.OfType<BusinessRules>().FirstOrDefault(o => o.Filter == WebFilter.Action);
                                }
                            }
                        }

                        if (actions == null)
                        {
                            return;
                        }

                        var sd = new SelectRuleDialog(actions, null, true, string.Empty, null, null)
                        {
                            Owner = Hwnd
                        };

                        var ret = sd.ShowDialog();
                        if (ret != true)
                        {
                            return;
                        }

                        if (((VMWrapper2)sd.DataContext).SelectedRulesMap.Count == 0)
                        {
                            return;
                        }

                        var toDeleteList = new List<Guid>();

                        foreach (var pair in ((VMWrapper2)sd.DataContext).SelectedRulesMap)
                        {
                            var ruleId = pair.Key;

                            // A row is added only when no row with that id exists yet, so picking
                            // an already listed rule adds no duplicate row.
                            var optional = AllowedActionWebRules.ToList().Find(r => r.RuleId == ruleId);
                            if (optional == null)
                            {
                                this.AddRuleById(ruleId, toDeleteList);
                            }


                            if (((PSQueryPolicyRule)this.BaseRule).ReusableActions == null)
                            {
                                ((PSQueryPolicyRule)this.BaseRule).ReusableActions = new List<Guid>();
                            }

                            // Find returns Guid.Empty when the id is absent, so each picked id is
                            // added to the end of ReusableActions at most once.
                            if (((PSQueryPolicyRule)this.BaseRule).ReusableActions.Find(r => r == ruleId) == Guid.Empty)
                            {
                                ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Add(ruleId);
                            }
                        }

                        if (_webRulesView != null)
                        {
                            _webRulesView.Refresh();
                        }

                        Notify(string.Empty);
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "PSQueryPolicy-AddCommand>>");
                    }
                }, () => true);
            }
        }

        public ICommand NavigateToRule
        {
            get
            {
                // Reads the id of the rule referenced by the selected related-rule command and
                // selects that rule in the tree. The business rules node is searched first and
                // then the groups node; the first match wins, and nothing happens if there is no
                // match.
                return new RCommand(() =>
                {
                    if (RelatedRulesToRunActionsList == null || RelatedRulesToRunActionsList.SelectedItem == null)
                    {
                        return;
                    }

                    try
                    {
                        // The parameter name is matched case-insensitively, and its value holds
                        // XML rather than a plain id.
                        CmdLetParamsInfo prmInfo =
                            RelatedRulesToRunActionsList.SelectedItem.Parameters.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);

                        if (prmInfo != null)
                        {
                            if (!string.IsNullOrWhiteSpace(prmInfo.Value))
                            {
                                // The id is taken from the Id attribute of the first
                                // RunRuleSection element. A value that is not a valid GUID makes
                                // Guid.Parse throw, which the catch below logs.
                                using (var xd = XmlReader.Create(new StringReader(prmInfo.Value)))
                                {
                                    xd.ReadToFollowing("RunRuleSection");
                                    xd.MoveToAttribute("Id");
                                    Guid ruleId = Guid.Parse(xd.ReadContentAsString());

                                    if (ruleId != Guid.Empty)
                                    {
                                        var allRules = RootNode.GetRootNode().Children;

                                        // Rules sit either directly under the BusinessRules node
                                        // or one level down inside label containers, so each child
                                        // is checked both ways.
                                        foreach (
                                            var item in ((BusinessRules)RootNode.FindNode(RootNode.GetRootNode().Children, typeof(BusinessRules))).Children)
                                        {
                                            var row = item as BusinessRulesLabelContrainer;
                                            if (row != null)
                                            {
                                                    var ch = row.Children;
                                                    if (ch != null && ch.Count > 0)
                                                    {
                                                        foreach (
                                                            LeftTreeItem c in ch)
                                                        {
                                                            if (c is RetentionPolicy && ((RetentionPolicy)c).BaseRule.RuleId == ruleId)
                                                            {
                                                                ParentVM.SelItem = c;
                                                                ParentVM.Notify(string.Empty);
                                                                return;
                                                            }
                                                        }
                                                    }
                                            }

                                            if (item is RetentionPolicy && ((RetentionPolicy)item).BaseRule.RuleId == ruleId)
                                                {
                                                    ParentVM.SelItem = item;
                                                    ParentVM.Notify(string.Empty);
                                                    return;
                                                }
                                        }

                                        // The same two-level search runs again under the
                                        // GroupsRules node.
                                        foreach (
                                            var item in ((GroupsRules)RootNode.FindNode(RootNode.GetRootNode().Children, typeof(GroupsRules))).Children)
                                        {
                                            var row = item as GroupsLabelContrainer;
                                            if (row != null)
                                            {
                                                var ch = row.Children;
                                                if (ch != null && ch.Count > 0)
                                                {
                                                    foreach (
                                                        LeftTreeItem c in ch)
                                                    {
                                                        if (c is RetentionPolicy && ((RetentionPolicy)c).BaseRule.RuleId == ruleId)
                                                        {
                                                            ParentVM.SelItem = c;
                                                            ParentVM.Notify(string.Empty);
                                                            return;
                                                        }
                                                    }
                                                }
                                            }

                                            if (item is RetentionPolicy && ((RetentionPolicy)item).BaseRule.RuleId == ruleId)
                                            {
                                                ParentVM.SelItem = item;
                                                ParentVM.Notify(string.Empty);
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "NavigateToTule>>");
                    }
                }, () => RelatedRulesToRunActionsList != null && RelatedRulesToRunActionsList.SelectedItem != null);
            }

        }


        public ICommand DeleteAndRemoveCommand
        {
            get
            {
                // After the user confirms, removes the selected related-rule command, saves this
                // rule, and then deletes the referenced item on the server.
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDeleteWithRules) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    try
                    {
                        // Delete returns the id of the referenced item, or Guid.Empty, in which
                        // case only the command removal and the save take place.
                        Guid ruleId = RelatedRulesToRunActionsList.Delete(false);

                        // The save runs before the server-side delete, so this rule is stored
                        // without the reference first.
                        Save(true);

                        if (ruleId != Guid.Empty)
                        {

                            var rules = RootNode.GetAllRulesCache(ParentVM.CommunicationManager);

                            // An id absent from the rules cache is treated as a group; if the
                            // cache is null the id is deleted as a policy rule.
                            if (rules != null && rules.Find(z => z.RuleId == ruleId) == null)
                            {
                                ParentVM.CommunicationManager.DeleteGroup(ruleId);
                            }
                            else
                            {
                                ParentVM.CommunicationManager.DeletePolicyRule(ruleId);
                            }


                            // Both caches are cleared once the delete has been sent, before the
                            // tree is refilled.
                            RootNode.ClearRulesCache();
                            RootNode.ClearGroupsCache();
                            // The refill runs off the UI thread. It refills only the first
                            // BusinessRules child of the root, passing this rule's id, and the
                            // return ends the loop there.
                            Task.Factory.StartNew(() =>
                            {
                                IsBusy = true;

                                var rt = RootNode.GetRootNode();
                                foreach (var fr in rt.Children)
                                {
                                    if (fr is BusinessRules)
                                    {
                                        ((BusinessRules)fr).FillItems(BaseRule.RuleId);
                                        return;
                                    }
                                }
                            }).ContinueWith(x =>
                            {
                                // The continuation is scheduled on the context captured when the
                                // command ran, and it resets IsBusy even if the refill threw.
                                IsBusy = false;
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only errors from the synchronous part reach this message box; errors
                        // inside the background refill do not.
                        FlatMessageBoxViewModel.Show(Hwnd, 
                                                     MessageBoxType.Information,
                                                     Properties.Resources.MessageBoxCaption, ex.Message);
                    }
                }, () => RelatedRulesToRunActionsList != null && RelatedRulesToRunActionsList.SelectedItem != null);
            }

        }


        public ICommand CreateAndAddCommand
        {
            get
            {
                // Opens the new-rule wizard as a modal dialog. On OK, ParentVM.CreateBRule builds
                // the rule from the wizard's view model, with this item passed along.
                return new RCommand(() =>
                {
                    try
                    {
                        NewRuleWizard wizard = new NewRuleWizard();
                        wizard.Owner = Hwnd;
                        string label = null;

                        // The wizard is given this rule's first label, if any, as its starting
                        // label.
                        if (this.BaseRule.Labels != null && this.BaseRule.Labels.Count > 0)
                        {
                            label = this.BaseRule.Labels[0];
                        }

                        NewRuleWizardViewModel nvm = new NewRuleWizardViewModel(this.ParentVM, wizard, label);
                        wizard.DataContext = nvm;

                        
                        var ret = wizard.ShowDialog();

                        if (ret != true)
                        {
                            return;
                        }

                        ParentVM.CreateBRule(nvm, this);

                        Notify(string.Empty);
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "CreateAndAddCommand>>");
                    }
                }, () => true);
            }
        }


        public ICommand RemoveCommand
        {
            get
            {
                // Removes the selected rows, and the ids at the same positions in ReusableActions,
                // after the user confirms.
                return new RCommand(() =>
                {
                    try
                    {
                        if (DataGridSelectedItems.Count == 0)
                        {
                            return;
                        }

                        var listIndexes = new List<int>();

                        foreach (var sel in DataGridSelectedItems)
                        {
                            // Rows are found by reference, so each selected object must be the
                            // very row instance held in AllowedActionWebRules.
                            var index = AllowedActionWebRules.ToList().FindIndex(z => z == sel);
                            listIndexes.Add(index);
                        }

                        if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        // Indexes are removed from highest to lowest so earlier removals do not
                        // shift the positions still to be removed. The indexes are sorted in
                        // descending order first, whatever order the selection was collected in.
                        listIndexes.Sort((a, b) => b.CompareTo(a));
                        foreach (int index in listIndexes)
                        {
                            if (index < AllowedActionWebRules.Count)
                            {
                                AllowedActionWebRules.RemoveAt(index);
                            }

                            // Removing by the same index from ReusableActions works only while the
                            // rows and the id list share positions, as ReOrderRulesInRule and
                            // ResetDefaultCommand keep them.
                            if (index < ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Count)
                            {
                                ((PSQueryPolicyRule)this.BaseRule).ReusableActions.RemoveAt(index);
                            }
                        }

                        if (_webRulesView != null)
                        {
                            _webRulesView.Refresh();
                        }

                        Notify(string.Empty);
                    }
                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information,
                                             Properties.Resources.MessageBoxCaption, ex.Message);
                    }
                }, () => DataGridSelectedItems.Count > 0);
            }
        }

        /// <summary>
        /// Gives the position of the single selected row, or -1 when the selection is not exactly
        /// one row or there are fewer than two rows. With rows [A,B,C] and B selected, it returns
        /// 1.
        /// </summary>
        public int SelItemIndex
        {
            get
            {
                if (DataGridSelectedItems.Count == 1 && AllowedActionWebRules.Count >= 2)
                {
                    for (int i = 0; i < AllowedActionWebRules.Count; i++)
                    {
                        if (DataGridSelectedItems[0] == AllowedActionWebRules[i])
                        {
                            return i;
                        }
                    }
                }
                return -1;
            }
        }


        /// <summary>
        /// Requires a single selected row that is not the first one, and no filter text, because
        /// the indexes refer to the unfiltered collection and not to the rows the user sees.
        /// </summary>
        private bool EnableUpCommand()
        {
            return DataGridSelectedItems.Count == 1 && SelItemIndex != -1 && SelItemIndex >= 1 && string.IsNullOrWhiteSpace(_filterString);
        }

        /// <summary>
        /// Rewrites ReusableActions from the current row order. Every separator is kept, but any
        /// other id is kept only at its first occurrence: rows [A, sep, A, sep] give [A, sep, sep].
        /// </summary>
        private void ReOrderRulesInRule()
        {
            if (((PSQueryPolicyRule) BaseRule).ReusableActions == null)
            {
                ((PSQueryPolicyRule)BaseRule).ReusableActions = new List<Guid>();
            }

            ((PSQueryPolicyRule)BaseRule).ReusableActions.Clear();

            foreach (var a in AllowedActionWebRules.ToArray())
            {

                if (a.RuleId == SharedGuids.DelimiterId)
                {
                    ((PSQueryPolicyRule) BaseRule).ReusableActions.Add(a.RuleId);
                }
                else if (((PSQueryPolicyRule) BaseRule).ReusableActions.Find(r => r == a.RuleId) == Guid.Empty)
                {
                    ((PSQueryPolicyRule) BaseRule).ReusableActions.Add(a.RuleId);
                }
            }
        }


        /// <summary>
        /// UPCommand
        /// </summary>
        public ICommand UpCommand
        {
            get
            {
                // Moves the selected row up one place, writes the new order into the rule, and
                // refreshes the view.
                return new RCommand(() =>
                {
                    try
                    {
                        int ind = SelItemIndex;

                        if (ind <= 0)
                        {
                            return;
                        }

                        // Move(ind - 1, ind) moves the row above the selection down, which swaps
                        // the two: [A,B,C] with C selected becomes [A,C,B].
                        AllowedActionWebRules.Move(ind - 1, ind);
                        ReOrderRulesInRule();

                        if (_webRulesView != null)
                        {
                            _webRulesView.Refresh();
                        }

                        Notify(string.Empty);
                    }

                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "RulesOrder-UpCommand>>");
                    }

                }, EnableUpCommand);
            }
        }

        /// <summary>
        /// Same checks as EnableUpCommand, except that the selected row must not be the last one.
        /// </summary>
        private bool EnableDownCommand()
        {
            return DataGridSelectedItems.Count == 1 && SelItemIndex != -1 && SelItemIndex < AllowedActionWebRules.Count - 1 && string.IsNullOrWhiteSpace(_filterString);
        }

        /// <summary>
        /// Down Command
        /// </summary>
        public ICommand DownCommand
        {
            get
            {
                // Moves the selected row down one place, writes the new order into the rule, and
                // refreshes the view.
                return new RCommand(() =>
                {
                    try
                    {
                        int ind = SelItemIndex;

                        if (ind >= AllowedActionWebRules.Count - 1 || ind == -1)
                        {
                            return;
                        }

                        // Moves the selected row to the next index: [A,B,C] with A selected
                        // becomes [B,A,C].
                        AllowedActionWebRules.Move(ind, ind + 1);
                        ReOrderRulesInRule();


                        if (_webRulesView != null)
                        {
                            _webRulesView.Refresh();
                        }

                        Notify(string.Empty);
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "RulesOrder-DownCommand>>");
                    }
                }, EnableDownCommand);
            }
        }

        /// <summary>
        /// Setting the filter refreshes the view so that RulesFilter runs again over every row; a
        /// non-blank filter also disables the up and down commands.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;

                if (_webRulesView != null)
                {
                    _webRulesView.Refresh();
                }

                Notify(string.Empty);
            }
        }

        /// <summary>
        /// On first access, creates the row collection if needed and wraps its default view with
        /// RulesFilter. The view stays tied to the collection that existed at that moment.
        /// </summary>
        public ICollectionView WebRulesView
        {
            get
            {
                if (_webRulesView == null)
                {
                    if (AllowedActionWebRules == null)
                    {
                        AllowedActionWebRules = new MTObservableCollection<AvaliableWebActionRule>();
                    }
                    _webRulesView = CollectionViewSource.GetDefaultView(AllowedActionWebRules);
                    _webRulesView.Filter = (RulesFilter);
                }

                return _webRulesView;
            }
        }

        /// <summary>
        /// Passes every row when the filter is blank. Otherwise a row passes when its RuleName,
        /// Extension or Label contains the filter text, ignoring case under the current culture.
        /// Description is not searched.
        /// </summary>
        private bool RulesFilter(object item)
        {
            if (string.IsNullOrWhiteSpace(_filterString))
            {
                return true;
            }

            // Items in this view are always AvaliableWebActionRule rows, so a direct cast is used.
            var bigItem = (AvaliableWebActionRule)item;

            if (bigItem == null)
            {
                return false;
            }


            // For example, the filter "arch" matches a row whose Label is "Mail,Archive" even
            // though its name does not contain it.
            return bigItem.RuleName.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1 ||
                (bigItem.Extension.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase)) != -1 ||
                (bigItem.Label.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase)) != -1 ;
        }

        /// <summary>
        /// Holds the grid's current selection, which the remove, up and down commands and
        /// SelItemIndex read. Setting it raises a change notification under the name
        /// "SelectedItems".
        /// </summary>
        public IList DataGridSelectedItems
        {
            get => _selectedItems;

            set
            {
                _selectedItems = value;
                Notify("SelectedItems");
            }
        }

        #endregion
    }
}
