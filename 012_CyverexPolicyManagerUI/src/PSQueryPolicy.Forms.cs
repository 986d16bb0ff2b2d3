/*
 * Builds the editable parameter forms for a PowerShell query policy rule and keeps its web-action
 * and deprecation state in step. FillForms walks the query, action and output definition lists. It
 * turns each PoShSetting into two separately built ParameterExtViewModel objects, seeds both with
 * any stored value whose Id matches, and publishes the first of each pair as QueryVariables,
 * ActionVariables or OutputVariables. The constructor sets the rule-type choices, calls Fill and,
 * for web query rules, loads and prunes reusable action ids. It also records deprecation details
 * when the source template is deprecated. UpdateNamesAndDescriptionForWebRules resyncs the web
 * action list against the rule cache, and ApplyFormsOverride merges one override entry into a
 * setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Windows;

using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

using NLog;

using Cyverex.CommonUI;
using Cyverex.CommonUI.UserControls;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Common;
using Cyverex.PolicyManagerUI.Common.Misc;
using Cyverex.PolicyManagerUI.Controls;


namespace Cyverex.PolicyManagerUI
{
    public partial class PSQueryPolicy : RetentionPolicy, IDataGridSelectedItems
    {

        /// <summary>
        /// Query parameter definitions; FillForms builds one model pair per entry in list order.
        /// The list starts empty, so with no entries QueryVariables becomes an empty set.
        /// </summary>
        List<PoShSetting> _listQueryDef = new List<PoShSetting>();

        /// <summary>
        /// Action parameter definitions, consumed by FillForms in the same way as the query list.
        /// </summary>
        List<PoShSetting> _listActionDef = new List<PoShSetting>();


        /// <summary>
        /// Output parameter definitions, consumed by FillForms in the same way as the query list.
        /// </summary>
        List<PoShSetting> _listOutputDef = new List<PoShSetting>();

        /// <summary>
        /// End-of-life text copied from the matching DeprecatedRule in the constructor; it stays
        /// empty when the source template is not deprecated or no record is found.
        /// </summary>
        private string _depricatedEOL = string.Empty;

        /// <summary>
        /// Rebuilds all three parameter sets from the definition lists and the rule's stored
        /// values. The rule must be a PSQueryPolicyRule, because the direct casts throw otherwise,
        /// and ParentVM must be set because each model copies its Hwnd. The three regions are
        /// identical apart from which definition list and which stored-value list they use.
        /// </summary>
        protected void FillForms()
        {
            // Any of these stored-value lists may be null; each region checks for that before
            // looking values up.
            List<ExtSetVal> tmpQueryvals = ((PSQueryPolicyRule)this._rule).QueryVarVals;
            List<ExtSetVal> tmpActionvals = ((PSQueryPolicyRule)this._rule).ActionVarVals;
            List<ExtSetVal> tmpOutputfvals = ((PSQueryPolicyRule)this._rule).OutputVarVals;

            #region Queryvals
            List<ParameterExtViewModel> qmodels = new List<ParameterExtViewModel>();
            List<ParameterExtViewModel> qmodelsinit = new List<ParameterExtViewModel>();
            foreach (var set in _listQueryDef)
            {
                
                // A blank Syntax means a plain string parameter. Otherwise Type.GetType resolves
                // the name and returns null when it cannot, and the later "?? typeof(string)"
                // falls back to string. For example, "System.Int32" yields int, while an
                // unresolvable name yields string.
                Type typeofparamater = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);

                // Matched by substring, so any Syntax mentioning PSCredential maps to that type
                // whatever GetType returned. The SwitchParameter check runs after this one, so if
                // both names appear, SwitchParameter wins.
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                {
                    typeofparamater = typeof(PSCredential);
                }
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                {
                    typeofparamater = typeof(SwitchParameter);

                }

                // The model shown in the form; its parameter info gets an empty attribute
                // collection, so only the fields copied from the definition describe the
                // parameter.
                var mvm = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                  IsMandatory= set.Mandatory,
                  ParameterType =  typeofparamater ?? typeof(string),
                  Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                  PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                
                }, String.Empty,
                    new PoShParameter()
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
                    }, false);


                // Copies the window handle from the parent view model; a null ParentVM would throw
                // here.
                mvm.Hwnd = ParentVM.Hwnd;


                // The value lists are set on the view model itself as well as inside its parameter
                // info, so both carry the definition's choices.
                mvm.PossibleValues = set.PossibleValues;
                mvm.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvm.SelectAnyPV = set.SelectAnyPV;
                mvm.DisableQuote = true;
                // Links the model back to this policy.
                mvm.RefRule = this;
                // A second model built from the same definition with new objects throughout, so it
                // shares no instance state with mvm. It is collected into qmodelsinit.
                var mvmi = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                    IsMandatory = set.Mandatory,
                    ParameterType = typeofparamater ?? typeof(string),
                    Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                }, string.Empty,
                    new PoShParameter()
                    {
                        Label = set.Name,
                        ValuePicker = set.ValuePicker,
                        ValuePickerOptions = set.ValuePickerOptions,
                        AltValuePicker = set.AltValuePicker,
                        AltValuePickerOptions = set.AltValuePickerOptions,
                        Name = set.Id,
                        PossibleValues = set.PossibleValues,
                        ExtendedPossibleValues = set.ExtendedPossibleValues,
                        SelectAnyPV = set.SelectAnyPV,
                        TopLabel = set.TopLabel,
                        BottomLabel = set.BottomLabel,
                        GroupName = set.GroupName,
                        IsGroupExpanded = set.IsGroupExpanded
                    }, false);


                mvmi.Hwnd = ParentVM.Hwnd;


                mvmi.PossibleValues = set.PossibleValues;
                mvmi.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvmi.SelectAnyPV = set.SelectAnyPV;
                mvmi.DisableQuote = true;
                mvmi.RefRule = this;
                // List.Find returns the first stored value whose Id matches, so with duplicate Ids
                // the first wins. With no match, InitValue keeps whatever the constructor gave it.
                // A null Val is stored as "", so a stored {Id:"Path", Val:null} gives both models
                // an InitValue of "".
                if (tmpQueryvals != null)
                {
                    ExtSetVal fvalue = tmpQueryvals.Find(z => z.Id == set.Id);
                    if (fvalue != null)
                    {
                        mvm.InitValue = fvalue.Val ?? "";
                        // Both models start from the same initial value.
                        mvmi.InitValue = mvm.InitValue;

                    }

                }
                qmodels.Add(mvm);
                qmodelsinit.Add(mvmi);
            }
            // The published set wraps the display models in definition order; the second models
            // are not part of it.
            this.QueryVariables = new ParameterSetExtViewModel(string.Empty, qmodels);
            _initialqueryVariables = null;

            #endregion


            #region actions
            List<ParameterExtViewModel> amodels = new List<ParameterExtViewModel>();
            List<ParameterExtViewModel> amodelsinits = new List<ParameterExtViewModel>();
            // Action definitions go through the same steps as the query ones, using the rule's
            // ActionVarVals for initial values.
            foreach (var set in _listActionDef)
            {
                
                Type typeofparamater = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                {
                    typeofparamater = typeof(PSCredential);
                }
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                {
                    typeofparamater = typeof(SwitchParameter);

                }
                ParameterExtViewModel mvm = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                    IsMandatory = set.Mandatory,
                    ParameterType = typeofparamater ?? typeof(string),
                    Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues = set.PossibleValues ,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                }, string.Empty, new PoShParameter()
                {
                    Label = set.Name,
                    ValuePicker = set.ValuePicker,
                    ValuePickerOptions = set.ValuePickerOptions,
                    AltValuePicker = set.AltValuePicker,
                    AltValuePickerOptions = set.AltValuePickerOptions,
                    Name = set.Id,
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV,
                    TopLabel = set.TopLabel,
                    BottomLabel = set.BottomLabel,
                    GroupName = set.GroupName,
                    IsGroupExpanded = set.IsGroupExpanded
                }, false);


                mvm.Hwnd = ParentVM.Hwnd;


                mvm.PossibleValues = set.PossibleValues;
                mvm.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvm.SelectAnyPV = set.SelectAnyPV;
                mvm.DisableQuote = true;
                mvm.RefRule = this;
                ParameterExtViewModel mvmi = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                    IsMandatory = set.Mandatory,
                    ParameterType = typeofparamater ?? typeof(string),
                    Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                }, string.Empty, new PoShParameter()
                {
                    Label = set.Name,
                    ValuePicker = set.ValuePicker,
                    ValuePickerOptions = set.ValuePickerOptions,
                    AltValuePicker = set.AltValuePicker,
                    AltValuePickerOptions = set.AltValuePickerOptions,
                    Name = set.Id,
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV,
                    TopLabel = set.TopLabel,
                    BottomLabel = set.BottomLabel,
                    GroupName = set.GroupName,
                    IsGroupExpanded = set.IsGroupExpanded
                },false);

                mvmi.Hwnd = ParentVM.Hwnd;


                mvmi.PossibleValues = set.PossibleValues;
                mvmi.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvmi.SelectAnyPV = set.SelectAnyPV;
                mvmi.DisableQuote = true;
                mvmi.RefRule = this;
                // Same first-match lookup by Id as for query values; a null Val becomes "".
                if (tmpActionvals != null)
                {
                    ExtSetVal fvalue = tmpActionvals.Find(z => z.Id == set.Id);
                    if (fvalue != null)
                    {
                        mvm.InitValue = fvalue.Val ?? "";
                        mvmi.InitValue = mvm.InitValue;

                    }

                }
                amodels.Add(mvm);
                amodelsinits.Add(mvmi);
            }
            // Published the same way as the query set.
            this.ActionVariables = new ParameterSetExtViewModel(string.Empty, amodels);
            _initialactionVariables = null;

            #endregion


            #region outputs
            List<ParameterExtViewModel> omodels = new List<ParameterExtViewModel>();
            List<ParameterExtViewModel> omodelsinits = new List<ParameterExtViewModel>();
            // Output definitions go through the same steps, using OutputVarVals for initial
            // values.
            foreach (var set in _listOutputDef)
            {
                Type typeofparamater = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                {
                    typeofparamater = typeof(PSCredential);
                }
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                {
                    typeofparamater = typeof(SwitchParameter);

                }
                ParameterExtViewModel mvm = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                    IsMandatory = set.Mandatory,
                    ParameterType = typeofparamater ?? typeof(string),
                    Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                }, string.Empty, new PoShParameter()
                {
                    Label = set.Name,
                    ValuePicker = set.ValuePicker,
                    ValuePickerOptions = set.ValuePickerOptions,
                    AltValuePicker = set.AltValuePicker,
                    AltValuePickerOptions = set.AltValuePickerOptions,
                    Name = set.Id,
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV,
                    TopLabel = set.TopLabel,
                    BottomLabel = set.BottomLabel,
                    GroupName = set.GroupName,
                    IsGroupExpanded = set.IsGroupExpanded
                }, false);


                mvm.Hwnd = ParentVM.Hwnd;


                mvm.PossibleValues = set.PossibleValues;
                mvm.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvm.SelectAnyPV = set.SelectAnyPV;
                mvm.DisableQuote = true;
                mvm.RefRule = this;
                ParameterExtViewModel mvmi = new ParameterExtViewModel(new MyCommandParameterInfo()
                {
                    Name = set.Id,
                    IsMandatory = set.Mandatory,
                    ParameterType = typeofparamater ?? typeof(string),
                    Attributes = new System.Collections.ObjectModel.ReadOnlyCollection<Attribute>(new List<Attribute>()),
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV
                }, string.Empty, new PoShParameter()
                {
                    Label = set.Name,
                    ValuePicker = set.ValuePicker,
                    ValuePickerOptions = set.ValuePickerOptions,
                    AltValuePicker = set.AltValuePicker,
                    AltValuePickerOptions = set.AltValuePickerOptions,
                    Name = set.Id,
                    PossibleValues = set.PossibleValues,
                    ExtendedPossibleValues = set.ExtendedPossibleValues,
                    SelectAnyPV = set.SelectAnyPV,
                    TopLabel = set.TopLabel,
                    BottomLabel = set.BottomLabel,
                    GroupName = set.GroupName,
                    IsGroupExpanded = set.IsGroupExpanded
                },false);


                mvmi.Hwnd = ParentVM.Hwnd;


                mvmi.PossibleValues = set.PossibleValues;
                mvmi.ExtendedPossibleValues = set.ExtendedPossibleValues;
                mvmi.SelectAnyPV = set.SelectAnyPV;
                mvmi.DisableQuote = true;
                mvmi.RefRule = this;
                // Same first-match lookup by Id; a null Val becomes "".
                if (tmpOutputfvals != null)
                {
                    ExtSetVal fvalue = tmpOutputfvals.Find(z => z.Id == set.Id);
                    if (fvalue != null)
                    {
                        mvm.InitValue = fvalue.Val ?? "";
                        mvmi.InitValue = mvm.InitValue;

                    }

                }
                omodels.Add(mvm);
                omodelsinits.Add(mvmi);
            }
            // Published the same way as the query and action sets.
            this.OutputVariables = new ParameterSetExtViewModel(string.Empty, omodels);
            _initialoutputVariables = null;

            #endregion
            // Raised with an empty name once all three sets are replaced; by the usual
            // change-notification convention this means every property may have changed.
            Notify("");

        }

        /// <summary>
        /// Reads and writes straight through to the underlying rule, with no local copy; the setter
        /// raises a change notice for all properties.
        /// </summary>
        public string PreviewColumns
        {
            get { return ((PSQueryPolicyRule)this.BaseRule).PreviewColumns; }
            set
            {
                ((PSQueryPolicyRule)this.BaseRule).PreviewColumns = value;
                Notify("");
            }
        }

        /// <summary>
        /// Passes straight through to the rule like PreviewColumns and notifies all properties on
        /// set.
        /// </summary>
        public string IdField
        {
            get { return ((PSQueryPolicyRule)this.BaseRule).IdField; }
            set
            {
                ((PSQueryPolicyRule)this.BaseRule).IdField = value;
                Notify("");
            }
        }

        /// <summary>
        /// Resyncs AllowedActionWebRules with the cached list of all rules. Entries whose RuleId is
        /// no longer found are dropped from the displayed list and from the rule's ReusableActions.
        /// Found entries get their name and description refreshed.
        /// </summary>
        public void UpdateNamesAndDescriptionForWebRules()
        {
            List<PSQueryPolicyRule> allbr = RootNode.GetAllRulesCache(this.ParentVM.CommunicationManager);

            // Iterates over a ToList snapshot so that removing entries from the observable
            // collection inside the loop does not break enumeration.
            foreach (AvaliableWebActionRule awa in AllowedActionWebRules.ToList())
            {
                // Delimiter entries are placeholders, not rules, so they are kept untouched.
                if (awa.RuleId != SharedGuids.DelimiterId)
                {
                    Guid rid = awa.RuleId;
                    PSQueryPolicyRule f = allbr.Find(z => z.RuleId == rid);
                    if (f == null)
                    {
                        AllowedActionWebRules.Remove(awa);
                        if (((PSQueryPolicyRule)this.BaseRule).ReusableActions != null && ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Count > 0)
                        {
                            // Find on a List<Guid> returns Guid.Empty when nothing matches, hence
                            // the comparison. Remove deletes only the first occurrence, so a
                            // duplicated id leaves one copy behind.
                            Guid ggf = ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Find(z => z == rid);
                            if (ggf != System.Guid.Empty)
                            {
                                ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Remove(ggf);

                            }
                        }
                    }
                    else
                    {
                        // Null names or descriptions from the cache are shown as empty strings.
                        awa.RuleName = f.Name ?? "";
                        awa.Description = f.Description ?? "";
                    }
                }

            }

        }
        /// <summary>
        /// Thickness takes left, top, right, bottom, so this moves content up 20 units and reserves
        /// 20 on the right.
        /// </summary>
        Thickness _marginForTopLabels = new Thickness(0, -20, 20, 0);

        /// <summary>
        /// Same layout but moved up only 10 units.
        /// </summary>
        Thickness _marginForTopLabelsRunBook = new Thickness(0, -10, 20, 0);
        private string _filterString = String.Empty;
        private IList _selectedItems = new ArrayList();

        public bool ForUpgradeFolderInsstance { get; set; }
        public bool ForDeprecetedFolderInsstance { get; set; }

        /// <summary>
        /// Creates the action collection and rule-type choices, sets ParentVM and then calls Fill,
        /// so both exist before Fill runs. After that it applies the web query handling and the
        /// deprecation check in that order.
        /// </summary>
        public PSQueryPolicy(PolicyRule initPolicy, ConfigWindowViewModel parentVM) : base(initPolicy, parentVM)
        {
            this.AllowedActionWebRules = new MTObservableCollection<AvaliableWebActionRule>();
            // The five rule types offered for selection, each paired with its display label.
            RuleTypeItems = new List< RuleTypeItems>()
            {
                new RuleTypeItems("User Rule", RuleTypeHandleEnum.User),
                new RuleTypeItems("Query Template", RuleTypeHandleEnum.QueryTemplate),
                new RuleTypeItems("Post Processing Template", RuleTypeHandleEnum.PostProcessing),
                new RuleTypeItems("Web Query",  RuleTypeHandleEnum.WebQuery),
                new RuleTypeItems("Web Command", RuleTypeHandleEnum.WebAction)
       
            };

            ParentVM = parentVM;
            Fill();
            // Looks up the module-side rule whose RuleId equals this rule's source template id, or
            // this rule's own id when there is no template. The search stops at the first module
            // that has one. _lstwebActions then refers to that rule's ReusableActions list itself,
            // not a copy, and stays an empty list if nothing matches.
            if (BaseRule.Type == RuleTypeHandleEnum.WebQuery)
            {
                _lstwebActions = new List<Guid>();
                
                List<PmExtension> modules = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
                var webQueryId = BaseRule.RuleId;
                if(BaseRule.SourceTemplateRuleId != Guid.Empty)
                {
                    webQueryId = BaseRule.SourceTemplateRuleId;
                }
                foreach (PmExtension module in modules)
                {
                    if (module.BusinessRules != null && module.BusinessRules.Count > 0)
                    {
                        PSQueryPolicyRule f = module.BusinessRules.Find(r => r.RuleId == webQueryId);
                        if (f != null)
                        {
                            _lstwebActions = f.ReusableActions;
                            break;
                        }
                    }
                }
            }

            // Guarantees ReusableActions is non-null, then hands each id to AddRuleById on a
            // ToList copy so the list can change during the loop. Ids that AddRuleById puts into
            // guidsToRemove are removed afterwards.
            if (BaseRule.Type == RuleTypeHandleEnum.WebQuery)
            {
                List<Guid> guidsToRemove = new List<Guid>();
                if(((PSQueryPolicyRule)this.BaseRule).ReusableActions == null)
                {
                    ((PSQueryPolicyRule)this.BaseRule).ReusableActions = new List<Guid>();
                }
                foreach (Guid guid in ((PSQueryPolicyRule)this.BaseRule).ReusableActions.ToList())
                {
                    AddRuleById(guid, guidsToRemove);
                }
                if(guidsToRemove.Count > 0)
                {
                    foreach (var item in guidsToRemove)
                    {
                        // The Guid.Empty comparison is the not-found result of Find; each entry in
                        // guidsToRemove removes one occurrence.
                        Guid ggf = ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Find(z => z == item);
                        if (ggf != System.Guid.Empty)
                        {
                            ((PSQueryPolicyRule)this.BaseRule).ReusableActions.Remove(ggf);

                        }
                    }
                }
                Notify("");
            }
            // Runs only when the rule came from a template whose id is in the deprecated set.
            if (initPolicy.SourceTemplateRuleId != System.Guid.Empty && 
                RootNode.GetRootNode().GetDeprecatedGuids().Contains(initPolicy.SourceTemplateRuleId))
            {
                DeprecatedRule r = RootNode.GetRootNode().GetDeprecatedRules().Find(z => z.RuleId ==
                    initPolicy.SourceTemplateRuleId);
                // With no matching DeprecatedRule record, the deprecation fields keep their
                // defaults, but the migrated-id lookup below still runs.
                if(r != null)
                {
                    _depricatedEOL = r.Eol;
                    // A non-empty MigrationRuleId marks the rule as having a migration target.
                    _hasMigratedRule = r.MigrationRuleId != Guid.Empty;
                    _depricatedRule = true;
                    _depricatedStatus = DeprecatedRulesContrainer.GetDeprecationStatus(this);
                    _depricatedTo = r.Tips;
                }


                // The migrated id comes from a category named "MigratedRuleId". It is read only
                // when the status carries the Migrated flag, and a blank value leaves it empty.
                _migratedRuleId = string.Empty;
                if (BaseRule.Categories != null && BaseRule.Categories.Count > 0 &&
                   _depricatedStatus.HasFlag( DeprecationStatus.Migrated ))
                {
                    Category migratedRuleIdCat = BaseRule.Categories.Find(z => z.Name == "MigratedRuleId");
                    if( migratedRuleIdCat!= null && !string.IsNullOrWhiteSpace(migratedRuleIdCat.Value))
                    {
                        _migratedRuleId = migratedRuleIdCat.Value;
                    }
                }
            }
            
        }

        public string MigratedRuleId { get { return _migratedRuleId; } }
        /// <summary>
        /// Visible only when a non-blank migrated id was found in the constructor.
        /// </summary>
        public Visibility MigratedRuleIdVisibility 
        {
            get
            {
                if(!string.IsNullOrWhiteSpace(_migratedRuleId))
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        #region ForUI
        /// <summary>
        /// Applies the first override whose Id matches the setting, mutating the setting and
        /// returning the same instance. A null or empty override list returns it unchanged. List
        /// values are replaced or appended depending on the Replace flags. String fields are
        /// overwritten only by non-blank values, so an override cannot clear one. Nullable flags
        /// apply only when they have a value.
        /// </summary>
        internal static PoShSetting ApplyFormsOverride(List<PoShSettingOverride> list , PoShSetting @set)
        {
            if (list != null && list.Count > 0)
            {
                PoShSettingOverride fo = list.Find(z => z.Id == @set.Id);
                if (fo != null)
                {
                    if (fo.ExtendedPossibleValues != null && fo.ExtendedPossibleValues.Count > 0)
                    {
                        if (fo.ReplacePossibleValues)
                        {
                            // Replacement assigns the override's list instance itself, so the
                            // setting and the override then share one list.
                            @set.ExtendedPossibleValues = fo.ExtendedPossibleValues;
                        }
                        else
                        {
                            // Append mode creates the list on demand and does not filter
                            // duplicates: a setting with [A] and an override with [B, A] ends with
                            // [A, B, A].
                            foreach (AdvPv adp in fo.ExtendedPossibleValues)
                            {
                                if (@set.ExtendedPossibleValues == null)
                                {
                                    @set.ExtendedPossibleValues = new List<AdvPv>();
                                }
                                @set.ExtendedPossibleValues.Add(adp);
                            }

                        }
                    }
                    if (fo.SharedPossibleValues != null && fo.SharedPossibleValues.Count > 0)
                    {
                        if (fo.ReplaceSharedPossibleValues)
                        {
                            // As with the extended values, replacement shares the override's list
                            // instance.
                            @set.SharedPossibleValues = fo.SharedPossibleValues;
                        }
                        else
                        {
                            // Appends each shared value, creating the list on first use and
                            // keeping duplicates.
                            foreach (string adp in fo.SharedPossibleValues)
                            {
                                if (@set.SharedPossibleValues == null)
                                {
                                    @set.SharedPossibleValues = new List<string>();
                                }
                                @set.SharedPossibleValues.Add(adp);
                            }

                        }
                    }
                    // Only a non-blank name replaces the setting's name.
                    if (!string.IsNullOrWhiteSpace(fo.Name))
                    {
                        @set.Name = fo.Name;

                    }
                    
                    if (!string.IsNullOrWhiteSpace(fo.BottomLabel))
                    {
                        @set.BottomLabel = fo.BottomLabel;

                    }
                    if (!string.IsNullOrWhiteSpace(fo.ValuePicker))
                    {
                        @set.ValuePicker = fo.ValuePicker;

                    }
                    if (!string.IsNullOrWhiteSpace(fo.ValuePickerOptions))
                    {
                        @set.ValuePickerOptions = fo.ValuePickerOptions;

                    }
                    if (!string.IsNullOrWhiteSpace(fo.AltValuePicker))
                    {
                        @set.AltValuePicker = fo.AltValuePicker;

                    }
                    if (!string.IsNullOrWhiteSpace(fo.AltValuePickerOptions))
                    {
                        @set.AltValuePickerOptions = fo.AltValuePickerOptions;

                    }
                    // A null Mandatory in the override means "leave as is"; only an explicit true
                    // or false is applied.
                    if (fo.Mandatory != null)
                    {
                        @set.Mandatory = fo.Mandatory.Value;

                    }
                    // Same rule as Mandatory: only an explicit value is applied.
                    if (fo.SelectAnyPV != null)
                    {
                        @set.SelectAnyPV = fo.SelectAnyPV.Value;

                    }
                    if (!string.IsNullOrWhiteSpace(fo.GroupName ))
                    {
                        @set.GroupName = fo.GroupName;

                    }
                }
            }
            return @set;
        }
        #endregion
    }

   
 
}
