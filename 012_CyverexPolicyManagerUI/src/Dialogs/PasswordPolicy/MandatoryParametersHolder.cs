/*
 * Builds, for one policy rule, a set of editable parameter view models limited to the variable ids
 * passed in as a comma-separated string, and reads the entered values back. The constructor stores
 * its inputs and immediately calls SetCommonVariables. That method gathers variable definitions
 * from module form definitions whose form id matches the rule's, seeds starting values from a
 * stored business rule with the same RuleId, and wraps the resulting parameters in a
 * ParameterSetExtViewModel. GetResult later turns that view model's parameters into ExtSetVal
 * id/value pairs, and returns an empty list when nothing was built.
 */
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{
    /// <summary>
    /// Holds one section of the wizard: the rule, plus the parameter set the user fills in for the
    /// requested variable ids.
    /// </summary>
    public class MandatoryParametersHolder : VMBase
    {
        #region Fields
        private RunbookTemplateWizardVM _parentVm;
        /// <summary>
        /// Comma-separated variable ids to show; each entry is compared case-insensitively with
        /// variable ids from the form definitions.
        /// </summary>
        private string _properties;
        /// <summary>
        /// Stays null when the property string or the rule's form id is blank, which GetResult
        /// checks for.
        /// </summary>
        protected ParameterSetExtViewModel _commonVariables;
        #endregion
        #region Constructor

        /// <summary>
        /// Rule must be assigned before SetCommonVariables runs, because that method reads
        /// Rule.FormId, Rule.RuleId and the rule's value lists.
        /// </summary>
        public MandatoryParametersHolder(RunbookTemplateWizardVM parentVm, PSQueryPolicyRule rule, string properties)
        {
            _parentVm = parentVm;
            _properties = properties;
            Rule = rule;
            SetCommonVariables();
        }
        #endregion
        #region Properties
        /// <summary>
        /// The Policy rule instance
        /// </summary>
        public PSQueryPolicyRule Rule { get; set; }
        /// <summary>
        /// The section name to be shown to the user
        /// </summary>
        public string SectionName => Rule.Name;

        /// <summary>
        /// The common variables
        /// This list will be shown to the user to input the value for parameters
        /// whose ids are listed in the requested properties
        /// </summary>
        public ParameterSetExtViewModel CommonVariables => _commonVariables;
        #endregion

        #region Public Methods

        /// <summary>
        /// Get the result as a list of ExtSetVal
        /// </summary>
        public List<ExtSetVal> GetResult()
        {
            var res = new List<ExtSetVal>();
            // Null when SetCommonVariables returned early, so the caller gets an empty list rather
            // than an exception.
            if (_commonVariables == null)
            {
                return res;
            }
            var values = _commonVariables.GetParams(true);
            if (values.Count != 0)
            {
                foreach (var v in values)
                {
                    // Each parameter becomes one pair; a null value is stored as an empty string,
                    // so every returned Val is non-null.
                    res.Add(new ExtSetVal
                    {
                        Id = v.ParamName,
                        Val = v.Value ?? "",
                    });
                }
            }
            return res;
        }
        #endregion

        #region Private Methods
        private void SetCommonVariables()
        {
            // A blank property string means no variables were requested, so no parameter set is
            // built.
            if (string.IsNullOrWhiteSpace(_properties))
            {
                return;
            }
            var spltProps = _properties.Split(',').ToList();
                    
            var commonVariableInfoList = new List<ParameterExtViewModel>();
            var commonVariableInfoListTab = new List<ParameterExtViewModel>();

            var setVals = new List<ExtSetVal>(Rule.QueryVarVals);
            setVals.AddRange(new List<ExtSetVal>(Rule.ActionVarVals));
            setVals.AddRange(new List<ExtSetVal>(Rule.OutputVarVals));

            // The form id may hold several comma-separated ids; a blank one skips the whole
            // lookup.
            string formId = Rule.FormId;

            if (!string.IsNullOrWhiteSpace(formId))
            {
                // Module information is fetched once and reused both for collecting form
                // definitions and for finding stored rule values.
                var modules = RootNode.GetRootNode().CommunicationManager.GetModulesInformation(true);
                var allQuery = new List<PoShSetting>();
                var allAction = new List<PoShSetting>();
                var allOutput = new List<PoShSetting>();

                // The HashSet drops repeated form ids, so "F1,F1" is searched once; Trim applies
                // only to the whole string, not to each entry.
                foreach (string id in new HashSet<string>(formId.Trim().Split(',')))
                {
                    foreach (var mod in modules.Where(e => e.FormDefinitions != null))
                    {
                        foreach (var fd in mod.FormDefinitions)
                        {
                            // Form ids match ordinally and case-sensitively, unlike the
                            // case-insensitive matching used for variable ids.
                            if (string.CompareOrdinal(fd.FormId, id) != 0)
                            {
                                continue;
                            }
                            if (fd.QueryVariables != null)
                            {
                                foreach (PoShSetting set in fd.QueryVariables)
                                {
                                    // Only the first definition of an id is kept within each
                                    // category, compared case-insensitively; if form F1 defines
                                    // "Name" and F2 defines "name", F1's setting wins.
                                    if (allQuery.Find(i => string.Compare(i.Id, set.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                                    {
                                        allQuery.Add(set);
                                    }
                                }
                            }
                            if (fd.ActionVariables != null)
                            {
                                foreach (PoShSetting set in fd.ActionVariables)
                                {
                                    if (allAction.Find(i => string.Compare(i.Id, set.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                                    {
                                        allAction.Add(set);
                                    }
                                }
                            }
                            if (fd.OutputVariables != null)
                            {
                                foreach (PoShSetting set in fd.OutputVariables)
                                {
                                    if (allOutput.Find(i => string.Compare(i.Id, set.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                                    {
                                        allOutput.Add(set);
                                    }
                                }
                            }
                            // Only the first matching form definition in a module is used; later
                            // modules are still searched for the same form id.
                            break;
                        }
                    }
                }
                // Starting values come from the first module whose business rules contain one with
                // this rule's RuleId; the loop stops there.
                var initValues = new List<ExtSetVal>();
                //if existing policy, get the values
                foreach (PmExtension mod in modules)
                {
                    if (mod.BusinessRules != null && mod.BusinessRules.Count > 0)
                    {
                        PSQueryPolicyRule temp = mod.BusinessRules.Find(zx => zx.RuleId == Rule.RuleId);
                        if (temp != null)
                        {
                            initValues.AddRange(new List<ExtSetVal>(temp.QueryVarVals));
                            initValues.AddRange(new List<ExtSetVal>(temp.ActionVarVals));
                            initValues.AddRange(new List<ExtSetVal>(temp.OutputVarVals));
                            break;
                        }
                    }
                }
                // Query, action and output settings are concatenated in that order; deduplication
                // was per category, so an id defined in two categories yields two parameters.
                var allPoSh = new List<PoShSetting>(allQuery);
                allPoSh.AddRange(new List<PoShSetting>(allAction));
                allPoSh.AddRange(new List<PoShSetting>(allOutput));

                // Keeps only settings whose id appears in the requested property list, ignoring
                // case, and fixes that selection with ToList before iterating.
                foreach (PoShSetting set in allPoSh.Where(a=>spltProps.Contains(a.Id,StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    // A blank Syntax means string; otherwise the type is resolved by name.
                    // Type.GetType returns null for a name it cannot resolve, which the
                    // ParameterType fallback below turns back into string.
                    Type paramType = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);
                    // Any Syntax mentioning PSCredential or SwitchParameter is forced to that
                    // PowerShell type, whether or not the name resolved.
                    if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                    {
                        paramType = typeof(PSCredential);
                    }
                    if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                    {
                        paramType = typeof(SwitchParameter);
                    }
                    // Possible values with a null name, or whose name contains "(Obsolete)" in any
                    // letter case, are removed before being offered.
                    List<AdvPv> list = set.ExtendedPossibleValues;
                    list = list.Where(b => b.Name != null && b.Name.IndexOf("(Obsolete)",
                               StringComparison.OrdinalIgnoreCase) == -1).ToList();
                    // The filtered list is given both to the parameter info and to the view model,
                    // so the choices offered match in both places.
                    var paramInfo = new ParameterExtViewModel(
                        new MyCommandParameterInfo
                        {
                            Name = set.Id,
                            IsMandatory = set.Mandatory,
                            ParameterType = paramType ?? typeof(string),
                            Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
                            PossibleValues = set.PossibleValues,
                            ExtendedPossibleValues = list,
                            SelectAnyPV = set.SelectAnyPV
                        },
                        string.Empty,
                        new PoShParameter
                        {
                            Label = set.Name,
                            ValuePicker = set.ValuePicker,
                            ValuePickerOptions = set.ValuePickerOptions,
                            AltValuePicker = set.AltValuePicker,
                            AltValuePickerOptions = set.AltValuePickerOptions,
                            Name = set.Id,
                            TopLabel = set.TopLabel,
                            BottomLabel = set.BottomLabel,
                            GroupName = set.GroupName,
                            IsGroupExpanded = set.IsGroupExpanded
                        }, false)
                    {
                        // The window handle comes from the root node's parent view model, so value
                        // pickers open against that window.
                        Hwnd = RootNode.GetRootNode().ParentVM.Hwnd,
                        PossibleValues = set.PossibleValues,
                        ExtendedPossibleValues = list,
                        SelectAnyPV = set.SelectAnyPV,
                        DisableQuote = true,
                        RefRule = null
                    };
                    var paraminfotab = new ParameterExtViewModel(
                        new MyCommandParameterInfo
                        {
                            Name = set.Id,
                            IsMandatory = set.Mandatory,
                            ParameterType = paramType ?? typeof(string),
                            Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
                            PossibleValues = set.PossibleValues,
                            ExtendedPossibleValues = list,
                            SelectAnyPV = set.SelectAnyPV
                        },
                        string.Empty,
                        new PoShParameter
                        {
                            Label = set.Name,
                            ValuePicker = set.ValuePicker,
                            ValuePickerOptions = set.ValuePickerOptions,
                            AltValuePicker = set.AltValuePicker,
                            AltValuePickerOptions = set.AltValuePickerOptions,
                            Name = set.Id,
                            PossibleValues = set.PossibleValues,
                            ExtendedPossibleValues = list,
                            SelectAnyPV = set.SelectAnyPV,
                            TopLabel = set.TopLabel,
                            BottomLabel = set.BottomLabel,
                            GroupName = set.GroupName,
                            IsGroupExpanded = set.IsGroupExpanded
                        }, false)
                    {
                        Hwnd = RootNode.GetRootNode().ParentVM.Hwnd,
                        PossibleValues = set.PossibleValues,
                        ExtendedPossibleValues = list,
                        SelectAnyPV = set.SelectAnyPV,
                        DisableQuote = true,
                        RefRule = null
                    };

                    // Starting values are matched by exact, case-sensitive id, so a stored "name"
                    // does not fill a setting with id "Name".
                    ExtSetVal iSet = initValues.Find(z => z.Id == set.Id);
                    if (iSet != null)
                    {
                        // A stored null value becomes an empty string, so the field starts empty
                        // instead of null.
                        paramInfo.InitValue = iSet.Val ?? "";
                        paraminfotab.InitValue = paramInfo.InitValue;
                    }
                    commonVariableInfoList.Add(paramInfo);
                    commonVariableInfoListTab.Add(paraminfotab);

                }
                // The parameter set is created only on this path, after every requested setting
                // has been turned into a view model.
                _commonVariables = new ParameterSetExtViewModel(string.Empty, commonVariableInfoList);

            }
        }

        #endregion
    }
}
