/*
 * Lets the user switch the output rule applied to a base rule, which is reached through
 * IOutputTypeRule whether it wraps a query or a group policy rule. The constructor builds the
 * candidate list from the communication manager's CmdLet query rules, filtered by applicability
 * and by enabled extensions. It also detects which candidate is already applied and records it in
 * the _init fields. The OK command uses those recorded values to strip the old rule's form ids and
 * post commands from the base rule, then merges in the chosen rule's form id, post commands and
 * output values. Cancel only closes the window with a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Windows.Forms;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using System.Diagnostics.Tracing;

namespace Cyverex.PolicyManagerUI.View
{

    /// <summary>
    /// Reads and writes pass straight through to the wrapped query rule, so edits made by the
    /// dialog change that rule directly.
    /// </summary>
    public class OutputTypeQueryPolicyRuleAdapter : IOutputTypeRule
    {
        private readonly Cyverex.PolicyManager.Common.PSQueryPolicyRule queryRule;
        public OutputTypeQueryPolicyRuleAdapter(Cyverex.PolicyManager.Common.PSQueryPolicyRule queryRule)
        {
            if (queryRule == null) throw new ArgumentNullException("queryRule");
            this.queryRule = queryRule;
                
        }

        public string Applicability
        {
            // Fixed value; the constructor compares it with each candidate's "Applicability"
            // category.
            get { return "PSQueryPolicyRule"; }
        }

        public string FormId
        {
            get { return queryRule.FormId; }
            set { queryRule.FormId = value; }
        }

        public List<ExtSetVal> OutputVarVals
        {
            get { return queryRule.OutputVarVals; }
            set { queryRule.OutputVarVals = value; }
        }

        public List<CmdLetCommand> PostCommands
        {
            get { return queryRule.PostCommands; }
            set { queryRule.PostCommands = value; }
        }
    }

    /// <summary>
    /// Same pass-through as the query adapter, except that the caller supplies the applicability
    /// text.
    /// </summary>
    public class OutputTypeGroupPolicyRuleAdapter : IOutputTypeRule
    {
        private readonly Cyverex.PolicyManager.Common.PSGroupPolicyRule groupRule;
        private readonly string applicability;
        public OutputTypeGroupPolicyRuleAdapter(Cyverex.PolicyManager.Common.PSGroupPolicyRule groupRule, string applicability)
        {
           
            if (groupRule == null) throw new ArgumentNullException("groupRule");
            this.groupRule = groupRule;
            this.applicability = applicability;
        }

        public string Applicability
        {
            get { return applicability; }
        }

        public string FormId
        {
            get { return groupRule.FormId; }
            set { groupRule.FormId = value; }
        }

        public List<ExtSetVal> OutputVarVals
        {
            get { return groupRule.OutputVarVals; }
            set { groupRule.OutputVarVals = value; }
        }

        public List<CmdLetCommand> PostCommands
        {
            get { return groupRule.PostCommands; }
            set { groupRule.PostCommands = value; }
        }
    }

    /// <summary>
    /// Candidates are shown in AfterTemplatesList; AfterRuleId is the selected entry, with
    /// Guid.Empty meaning "Do nothing".
    /// </summary>
    public class ChangeOutputTypeViewModel : VMBase, IActionListModelHelper
    {
        IOutputTypeRule _baseRule;
        private ConfigWindowViewModel _parentVM;
        private System.Windows.Window Hwnd { get; set; }
        public Guid AfterRuleId { get; set; }

        public MTObservableCollection<RuleItem> AfterTemplatesList { get; set; }
        private List<PolicyRule> _sourceRules;
        /// <summary>
        /// These three hold the id, trimmed form id and command ids of the candidate detected as
        /// already applied; they stay at their defaults when none is found.
        /// </summary>
        private Guid _initRuleId = Guid.Empty;
        private string _initFormId = String.Empty;
        private HashSet<string> _initExtCmdIds = new HashSet<string>((StringComparer.InvariantCultureIgnoreCase));
        /// <summary>
        /// Maps candidate ids to rules so OK can look the selection up; Add throws if a rule id
        /// appears twice.
        /// </summary>
        private Dictionary<Guid, PSQueryPolicyRule> _mapRules = new Dictionary<Guid, PSQueryPolicyRule>();

        /// <summary>
        /// Display order by rule id, compared ignoring case because Guid.ToString yields lowercase
        /// while some keys are uppercase. Rules not listed get 255, and "Do nothing" has 0, so it
        /// stays first.
        /// </summary>
        public static Dictionary<string, int> RulesOrder = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
                                                    {
                                                        {"d5603a53-2225-4a01-9506-1ccc1508eeca", 1},
                                                        {"7c42cfb5-3d9d-4b8e-ae7e-8db7f62b1a50", 2},
                                                        {"1d08387a-e3ec-4c77-8b77-0c32cfb10b1d", 3},
                                                        {"9e223c24-d399-4868-8690-4a0edbdeece1", 4},
                                                        {"63401585-131e-4e6f-8786-d97d591243a7", 5},
                                                        {"cdf3346a-f421-4ea2-b24c-1593ec4234a3", 6},

                                                        {"670E5C5C-6D74-4DF1-B239-8CEE6A14A839",21},
                                                        {"BFDA9D64-7EBF-4EEE-AB59-AE2C500ACC3F",22},
                                                        {"2A45ACA9-6C84-4EF8-8913-2A1D05ADD810",23},
                                                        {"36DF20D0-4F41-4830-8ABC-368DB54DFF16",24},
                                                        {"A9C4178A-B849-4F73-AB8C-D51764CD7A3C",25},
                                                        {"4D267D27-A6D1-4CAA-A4FB-DCDBDF277C3F",26}

                                                    };

        public static Guid _excludeObsoleteCSVOut = new Guid("7c42cfb5-3d9d-4b8e-ae7e-8db7f62b1a5f");

        public ChangeOutputTypeViewModel(ConfigWindowViewModel parentVM, System.Windows.Window hwnd, IOutputTypeRule baseRule)
        {
            this._baseRule = baseRule;
            // The base FormId is a comma-separated list; each part is trimmed and kept
            // case-insensitively, so "A, b" becomes {"A","b"}.
            var baseFormIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            
            if (!String.IsNullOrWhiteSpace(baseRule.FormId))
            {
                foreach (var id in baseRule.FormId.Split(','))
                {
                    baseFormIds.Add(id.Trim());
                }
                
            }

            // Collects the command ids already present on the base rule, used below to tell
            // whether a candidate's commands are all applied.
            var baseExtCmdIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            if (baseRule.PostCommands != null && baseRule.PostCommands.Count > 0)
            {

                foreach (var e in baseRule.PostCommands)
                {
                    string extCommandID = e.ExtCommandID;
                    baseExtCmdIds.Add(extCommandID);
                         
                }
            }
            this._parentVM = parentVM;
            this.AfterTemplatesList = new MTObservableCollection<RuleItem>();
            // Picking this entry makes OK only remove the old rule and add nothing.
            this.AfterTemplatesList.Add(new RuleItem() { Name = "Do nothing", Id = Guid.Empty, SortOrder = 0 });
            // Rules whose source extension can be disabled and currently reports a false status
            // are left out of the list.
            HashSet<string> disabledIDs = new HashSet<string>((StringComparer.InvariantCultureIgnoreCase));
            foreach (var pmProv in RootNode.GetModulesInformation(parentVM.CommunicationManager))
            {
                if (pmProv.CanBeDisabled)
                {
                    if (!parentVM.CommunicationManager.GetExtStatus(pmProv.Id))
                        disabledIDs.Add(pmProv.Id);
                }
            }
            _sourceRules = parentVM.CommunicationManager.GetPolicyRules(true);
            // Only PSQueryPolicyRule instances of CmdLet type become candidates.
            foreach (var pmr in _sourceRules.Where((a) => (a.Type != RuleTypeHandleEnum.CIMProvider && a is PSQueryPolicyRule && a.Type == RuleTypeHandleEnum.CmdLet)))
            {
                // Rules with a null Categories list skip this filter; the others need a category
                // named "Applicability" whose value matches the base rule's, ignoring case.
                if (pmr.Categories != null)
                if (pmr.Categories.FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals(c.Name, "Applicability") && StringComparer.OrdinalIgnoreCase.Equals(c.Value, baseRule.Applicability)) == null) continue;
                
                var q = (PSQueryPolicyRule)pmr;
                if (!disabledIDs.Contains(q.SourceExtId))
                {
                    Guid ruleId = q.RuleId;
                    string currentFormId = (q.FormId ?? String.Empty).Trim();
                    //determine that rule is an apply
                    if (!String.IsNullOrWhiteSpace(currentFormId) && baseFormIds.Contains(currentFormId) &&
                        q.PostCommands != null && q.PostCommands.Count > 0)
                    {
                        //check that current rule belong to our base interface
                        var currentRuleIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        // Stays true only if every post command id is already on the base rule;
                        // the loop stops at the first missing one. If several candidates qualify,
                        // the last one iterated wins.
                        bool consumed = true;
                        foreach (var cmd in q.PostCommands)
                        {
                            consumed = baseExtCmdIds.Contains(cmd.ExtCommandID);
                                
                            if (!consumed) break;
                            else currentRuleIds.Add(cmd.ExtCommandID);
                        }
                        if (consumed)
                        {
                            AfterRuleId = ruleId;
                            _initRuleId = ruleId;
                            _initFormId = currentFormId;
                            _initExtCmdIds = currentRuleIds;
                        }
                    }

                    int _sortOrder = 255;
                    // RuleId.ToString() gives the lowercase "D" format, which the ignore-case
                    // dictionary still matches against uppercase keys.
                    if (RulesOrder.ContainsKey(q.RuleId.ToString())) _sortOrder = RulesOrder[q.RuleId.ToString()];
                    this.AfterTemplatesList.Add(new RuleItem() { Id = q.RuleId, Name = q.Name, Description = q.Description, TargetSystem = "", TargetObjects = new List<string>(), TargetSystems = new List<string>(), PostCommands = q.PostCommands, SortOrder = _sortOrder });
                    _mapRules.Add(q.RuleId, q);
                }
            }
            // Sorting is stable, so rules with equal order keep their discovery order. The same
            // collection is cleared and refilled rather than replaced.
            var ordered = AfterTemplatesList.OrderBy(a => a.SortOrder).ToList();
            AfterTemplatesList.Clear();
            foreach (var o in ordered)
            {
                AfterTemplatesList.Add(o);
            }
            this.Hwnd = hwnd;
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = false;
                    Hwnd.Close();
                },
           () => true);
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // When the selection equals the detected rule, nothing on the base rule
                    // changes.
                    if (_initRuleId != AfterRuleId)
                    {
                        //clear initial rule
                        var allFormIds = new HashSet<String>(StringComparer.InvariantCultureIgnoreCase);
                        if (!String.IsNullOrWhiteSpace(_baseRule.FormId))
                        {
                            
                            foreach (var id in _baseRule.FormId.Split(','))
                            {
                                allFormIds.Add(id.Trim());
                            }

                        }
                        // Example: base form ids "A,B,C" and initial "B" leave "A,C"; a base of
                        // "B" alone leaves nothing, so "PM.Ext.Utils.blankform" is used. If that
                        // id sits alongside real ones, it is dropped.
                        if (_initRuleId != Guid.Empty)
                        {
                            if (!String.IsNullOrWhiteSpace(_initFormId))
                            {
                                
                                // Parts are removed as split, without trimming.
                                foreach (var id in _initFormId.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries))
                                    allFormIds.Remove(id);
                                

                                if (allFormIds.Count == 0)
                                    allFormIds.Add("PM.Ext.Utils.blankform");
                                else if ((allFormIds.Count >= 2) && (allFormIds.Contains("PM.Ext.Utils.blankform")))
                                    allFormIds.Remove("PM.Ext.Utils.blankform");

                                string remainingFormIds = String.Join(",", allFormIds);
                                if (String.IsNullOrWhiteSpace(remainingFormIds))
                                {
                                    if (_baseRule.OutputVarVals != null)
                                        _baseRule.OutputVarVals.Clear();
                                    remainingFormIds = "PM.Ext.Utils.blankform";
                                }
                                _baseRule.FormId = remainingFormIds;
                            }

                            //remove commands from initial rule
                            if (_baseRule.PostCommands != null && _baseRule.PostCommands.Count > 0)
                            {
                                // Removes only the commands recorded for the initial rule; other
                                // commands on the base rule stay.
                                _baseRule.PostCommands.RemoveAll((h) =>
                                {
                                    return _initExtCmdIds.Contains(h.ExtCommandID);
                                });
                            }
                        }
                        // allFormIds still holds the base ids minus any removed ones; when no
                        // initial rule was found, it is the full base set.
                        if (AfterRuleId != Guid.Empty)
                        {
                            PSQueryPolicyRule rule = _mapRules[AfterRuleId];
                            if (rule != null)
                            {

                                if (!String.IsNullOrWhiteSpace(rule.FormId))
                                {
                                    // The chosen rule's FormId is added as one string, not split.
                                    // Example: {"PM.Ext.Utils.blankform"} plus "X" gives two
                                    // entries, the blank id is dropped and FormId becomes "X".
                                    allFormIds.Add(rule.FormId);
                                    if ((allFormIds.Count >= 2) && (allFormIds.Contains("PM.Ext.Utils.blankform")))
                                        allFormIds.Remove("PM.Ext.Utils.blankform");

                                    string tmp = String.Join(",", allFormIds);
                                    _baseRule.FormId = tmp;
                                }
                                // Creates the lists when missing so the chosen rule's commands and
                                // values can be appended.
                                if (_baseRule.PostCommands == null) _baseRule.PostCommands = new List<CmdLetCommand>();
                                if (rule.PostCommands != null) _baseRule.PostCommands.AddRange(rule.PostCommands);
                                if (_baseRule.OutputVarVals == null) _baseRule.OutputVarVals = new List<ExtSetVal>();
                                if (rule.OutputVarVals != null)
                                {
                                    foreach (var item in rule.OutputVarVals)
                                    {
                                        // An output value whose Id already exists, ignoring case,
                                        // is replaced by the chosen rule's item, which moves it to
                                        // the end of the list.
                                        var existedItem = _baseRule.OutputVarVals.Find((z) => string.Compare(z.Id, item.Id, StringComparison.OrdinalIgnoreCase) == 0);
                                        if (existedItem == null)
                                            _baseRule.OutputVarVals.Add(item);
                                        else
                                        {
                                            _baseRule.OutputVarVals.Remove(existedItem);
                                            _baseRule.OutputVarVals.Add(item);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The dialog closes with a true result even when nothing changed.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },
           () => true);
            }
        }

        private CommunicationMgr _communicationManager;
        private bool _isBusy;

        /// <summary>
        /// The setter announces IsBusy by name and then calls Notify with an empty name.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy;}
            set
            {
                _isBusy = value;
                Notify("IsBusy");
                Notify("");
            }
        }

        public CommunicationMgr CommunicationManager
        {
            get { return _communicationManager; }
            private set { _communicationManager = value; }
        }

        /// <summary>
        /// Implements IActionListModelHelper by returning this instance itself.
        /// </summary>
        public VMBase GetVmBase()
        {
            return this;
        }

        public void Update()
        {
            Notify("");
        }
    }
}
