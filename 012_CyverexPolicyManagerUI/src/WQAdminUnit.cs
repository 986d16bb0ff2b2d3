/*
 * Presents one admin unit of a web query as a tree node, keeping an editable copy of the unit
 * beside the baseline it was loaded from. On construction it takes as children the rules object's
 * policies whose base rule points at this unit. Fill then gathers parameter definitions from
 * module admin-unit configurations whose form ids those children reference, plus the unit's own
 * custom definitions, and FillForms turns both into parameter-set view models seeded with stored
 * values. Dirty state comes from JSON comparison of copy and baseline, the initialized adapters'
 * IsChanged, and form snapshots taken on the first check. Save writes form values into the copy,
 * saves changed adapters, sends the unit and reloads it as the new baseline, while Cancel rebuilds
 * everything from the baseline.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicModels;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Tree node for one admin unit; the constructor needs a non-null rules object and parent view
    /// model, because FillItems and Fill read RulesObject.Policies and
    /// ParentVM.CommunicationManager during construction.
    /// </summary>
    public class WQAdminUnit : LeftTreeItem
    {
        /// <summary>
        /// Exposes the working copy, not the baseline; Save and Cancel replace this object with a
        /// new one, so a caller holding an earlier reference keeps a stale unit.
        /// </summary>
        public AdminUnitWebQuery AuWQ => _auWQ;
        /// <summary>
        /// Working copy that the name, description and form values are written into; compared
        /// against _auWQInit by AUsAreEqual to decide whether anything changed.
        /// </summary>
        private AdminUnitWebQuery _auWQ;
        /// <summary>
        /// Baseline taken at construction and replaced with the server's reloaded unit after a
        /// successful Save; Cancel copies it back into _auWQ.
        /// </summary>
        private AdminUnitWebQuery _auWQInit;
        /// <summary>
        /// Snapshot of the default form's parameters; null means the next VariablesChanged call
        /// captures the current form as the baseline instead of comparing.
        /// </summary>
        private List<CmdLetParamsInfo> _initialDefaultVariables;
        /// <summary>
        /// Same snapshot rule as above for the custom form; FillForms and a successful Save both
        /// reset it to null.
        /// </summary>
        private List<CmdLetParamsInfo> _initiCustomAUVariables;

        private MTObservableCollection<LeftTreeItem> _policies = new MTObservableCollection<LeftTreeItem>();
        public BusinessRules RulesObject { get; set; }

        /// <summary>
        /// Builds the breadcrumb shown for the node, e.g. with reusable mode on, rules item "Rules
        /// A" and unit "Sales" it yields "Home &gt; Configuration &gt; Web Portal &gt; Rules A &gt;
        /// Sales"; with no rules object it is just "Home &gt; Sales".
        /// </summary>
        public override string GetLocationPath()
        {
            var sb = new StringBuilder();

            sb.Append("Home");
            sb.Append(" > ");

            if (RulesObject != null)
            {
                if (RulesObject.ShowReusableMode)
                    sb.Append("Configuration" + " > " + "Web Portal" + " > ");

                sb.Append(RulesObject.ItemName);
                sb.Append(" > ");
            }

            sb.Append(ItemName);
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the children from the rules object, keeping only policies whose base rule's
        /// AdminUnitId equals this unit's id, sorts them, then calls Fill so the parameter forms
        /// always follow the current set of children.
        /// </summary>
        public void FillItems()
        {
            _policies.Clear();
            var tmpRes = new MTObservableCollection<LeftTreeItem>();
            // The foreach casts each element to RetentionPolicy, so every entry of Policies must
            // be of that type or the loop throws.
            foreach (RetentionPolicy policy in RulesObject.Policies)
            {
                if (policy.BaseRule.AdminUnitId == _auWQ.AdminUnitId)
                    tmpRes.Add(policy);
            }

            var policyComparer = new LeftTreeItemComparer();
            // OrderBy is lazy; the sort actually runs when the collection constructor below
            // enumerates it.
            var tmpRes2 = tmpRes.OrderBy(p => p, policyComparer);
            var mtPolicies = new MTObservableCollection<LeftTreeItem>(tmpRes2);

            // Children is replaced with a new collection rather than edited, and Fill iterates it
            // next, so this assignment must come first.
            Children = mtPolicies;
            Fill();
        }

        private bool _hasRulesFormsParams = false;
        private bool _hasCustomParams = false;
        private List<PoShSetting> _listAUParamsDef = new List<PoShSetting>();
        private List<PoShSetting> _listAUCustomParamsDef = new List<PoShSetting>();

        /// <summary>
        /// Collects the form ids referenced by the child policies, then keeps only those module
        /// configuration properties tied to one of these forms, producing the default definitions;
        /// the unit's custom definitions are collected separately.
        /// </summary>
        public void Fill()
        {
            var policies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _hasRulesFormsParams = false;
            // Every child is cast to PSQueryPolicy and its base rule to PSQueryPolicyRule, so
            // children of another type make this loop throw.
            foreach (PSQueryPolicy policy in Children)
            {
                if (string.IsNullOrWhiteSpace(((PSQueryPolicyRule)policy.BaseRule).FormId)) continue;
                // FormId holds a comma-separated list; "F1, ,F2" yields "F1", " " and "F2", the
                // blank entry is skipped below, and entries are not trimmed, so " F2" is stored
                // with its space.
                foreach (var s in ((PSQueryPolicyRule)policy.BaseRule).FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    policies.Add(s);
                }
            }

            // Module information is requested through the communication manager on every call, so
            // each Fill reflects what that call returns.
            var modules = RootNode.GetModulesInformation(ParentVM.CommunicationManager);


            // Both definition lists are recreated so a repeated Fill does not pile up entries from
            // earlier runs.
            _listAUParamsDef = new List<PoShSetting>();
            _listAUCustomParamsDef = new List<PoShSetting>();

            foreach (PmExtension module in modules)
            {
                if (module.AdminUnitConfigurations == null || module.AdminUnitConfigurations.Count <= 0)
                    continue;
                foreach (var auConf in module.AdminUnitConfigurations)
                {
                    // Configurations whose RefFormsId is not among the children's form ids
                    // (compared ignoring case) or that carry no properties contribute nothing.
                    if (!policies.Contains(auConf.RefFormsId) || auConf.RefFormProperties == null || auConf.RefFormProperties.Count <= 0)
                        continue;
                    foreach (var property in auConf.RefFormProperties)
                    {
                        if (property.Setting == null)
                            continue;
                        {
                            // The flag turns on for any property with a setting, even when that
                            // setting is then dropped as a duplicate.
                            _hasRulesFormsParams = true;
                            // First occurrence of an id wins, compared ignoring case; a later
                            // module offering the same id is ignored, and the kept entry is
                            // grouped under its module's name.
                            if (_listAUParamsDef.Find(i => string.Compare(i.Id, property.Setting.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                            {
                                var par = property.Setting.Copy();
                                par.ParentGroupName = module.Name;
                                _listAUParamsDef.Add(par);
                            }
                        }
                    }
                }
            }

            // Custom definitions come from the unit itself and are grouped under the fixed name
            // "CUSTOM", deduplicated by id ignoring case like the module ones.
            if (_auWQ.CustomSettingsDef != null && _auWQ.CustomSettingsDef.Count > 0)
            {
                _hasCustomParams = true;
                foreach (var auConf in _auWQ.CustomSettingsDef)
                {
                    if (_listAUCustomParamsDef.Find(i => string.Compare(i.Id, auConf.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                    {
                        var par = auConf.Copy();
                        par.ParentGroupName = "CUSTOM";
                        _listAUCustomParamsDef.Add(par);
                    }
                }
            }

            // Forms are built only when some definitions exist; otherwise DefaultVariables and
            // CustomVariables keep whatever they held, which is null right after construction.
            if (_hasCustomParams || _hasRulesFormsParams)
            {
                FillForms();
            }
            // Notify with an empty name asks bindings to refresh every property of the node.
            Notify("");
        }

        public override string GetIconName()
        {
            return "AuContainer16hp";
        }

        public override string GetBigIconName()
        {
            return "AuContainer16hpBig";
        }

        public Window Hwnd { get; set; }

        /// <summary>
        /// Order matters: Hwnd and ParentVM must be set, and _auWQ copied, before FillItems,
        /// because Fill uses the communication manager and filtering uses the copy's AdminUnitId;
        /// the adapters are created afterwards and receive this node.
        /// </summary>
        public WQAdminUnit(BusinessRules rulesObject, AdminUnitWebQuery auWQ, ConfigWindowViewModel parentVM)
        {
            Hwnd = parentVM.Hwnd;
            ParentVM = parentVM;
            _auWQInit = auWQ;
            _auWQ = auWQ.Copy();
            RulesObject = rulesObject;
            ItemName = auWQ.Name;
            FillItems();

            PolicyAdapter = new PolicyAdapterWQAdminUnit(this);
            AttributeAdapter = new AttributeAdapterWQAdminUnit(this);
            ProfileAdapter = new ProfileAdapterWQAdminUnit(this);
            AttributeAdapter.SearchMode = AttributePolicySearchEnum.Name;
        }

        /// <summary>
        /// Fills each adapter once, on demand; until an adapter reports WasInit, Save, Cancel and
        /// CanShowCancelCommand skip it entirely.
        /// </summary>
        public void InitAdapters()
        {
            // init adapters if necessary
            if (!PolicyAdapter.WasInit)
                PolicyAdapter.FillDelegation();
            if (!AttributeAdapter.WasInit)
                AttributeAdapter.FillPolicy();
            if (!ProfileAdapter.WasInit)
                ProfileAdapter.FillItems();
        }

        public override string GetHelpUrl()
        {
            return "https://support.vendor.example/hc/en-us/articles/360054237172";
        }

        /// <summary>
        /// Falls back to the Unknown_Creator resource when there is no unit, no creator info or a
        /// blank display name.
        /// </summary>
        public string CreatorName
        {
            get
            {
                return _auWQ != null && _auWQ.CreatorInfo != null && !string.IsNullOrWhiteSpace(_auWQ.CreatorInfo.DisplayName)
                        ? _auWQ.CreatorInfo.DisplayName
                        : Resources.Unknown_Creator;
            }
        }

        /// <summary>
        /// Formats the creation time in the current culture as short date, a space, then short
        /// time; returns an empty string when no unit is loaded.
        /// </summary>
        public string CreatonDateTime
        {
            get
            {
                if (_auWQ == null)
                    return "";
                var val = _auWQ.WhenCreated;
                return _auWQ.WhenCreated.ToShortDateString() + " " + _auWQ.WhenCreated.ToShortTimeString();
            }
        }

        /// <summary>
        /// Prefers the modifier's display name, then the creator's, then the Unknown_Creator
        /// resource, skipping any that are blank.
        /// </summary>
        public string ModifyName
        {
            get
            {
                if (_auWQ != null && _auWQ.ModifyInfo != null && !string.IsNullOrWhiteSpace(_auWQ.ModifyInfo.DisplayName))
                    return _auWQ.ModifyInfo.DisplayName;
                if (_auWQ != null && _auWQ.CreatorInfo != null && !string.IsNullOrWhiteSpace(_auWQ.CreatorInfo.DisplayName))
                    return _auWQ.CreatorInfo.DisplayName;
                return Resources.Unknown_Creator;
            }
        }

        /// <summary>
        /// Whenever a unit is loaded this formats WhenUpdated as short date and short time; the
        /// empty string is returned only when _auWQ is null.
        /// </summary>
        public string ModificationDateTime
        {
            get
            {
                if (_auWQ != null)
                {
                    var val = _auWQ.WhenUpdated;
                    return _auWQ.WhenUpdated.ToShortDateString() + " " + _auWQ.WhenUpdated.ToShortTimeString();
                }
                if (_auWQ != null)
                {
                    var val = _auWQ.WhenCreated;
                    return _auWQ.WhenCreated.ToShortDateString() + " " + _auWQ.WhenCreated.ToShortTimeString();
                }
                return "";
            }
        }

        /// <summary>
        /// Turns the collected definitions into DefaultVariables and CustomVariables, seeding each
        /// parameter with the stored value whose Id matches; a stored null becomes an empty string,
        /// and a definition without a stored value starts with no initial value.
        /// </summary>
        protected void FillForms()
        {
            var lst1 = _auWQ.SettingsVals;
            var lst2 = _auWQ.CustomSettingsVals;

            var converted = new List<ParameterExtViewModel>();
            var converted1 = new List<ParameterExtViewModel>();
            foreach (var set in _listAUParamsDef)
            {
                // Blank Syntax means string; otherwise Type.GetType resolves the name and yields
                // null for a name it cannot find, which falls back to String below. Examples:
                // "System.Int32" gives Int32, any text containing "PSCredential" or
                // "SwitchParameter" gives that PowerShell type, and "MyType" gives String.
                Type tp = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                    tp = typeof(PSCredential);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                    tp = typeof(SwitchParameter);

                // Name is set to the definition id; GetParams later reports it as ParamName, which
                // Save writes back as ExtSetVal.Id, so the id is the key tying stored values to
                // fields.
                var res = new ParameterExtViewModel(
                    new MyCommandParameterInfo(null)
                    {
                        Name = set.Id,
                        ParameterType = tp ?? typeof(String),
                        IsMandatory = set.Mandatory,
                        Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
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
                        TopLabel = set.TopLabel,
                        BottomLabel = set.BottomLabel,
                        GroupName = set.GroupName,
                        IsGroupExpanded = set.IsGroupExpanded,
                        ParentGroupName = set.ParentGroupName,
                    }, false);

                res.Hwnd = ParentVM.Hwnd;
                res.PossibleValues = set.PossibleValues;
                res.ExtendedPossibleValues = set.ExtendedPossibleValues;
                res.SelectAnyPV = set.SelectAnyPV;
                res.DisableQuote = true;
                // RefAU lets the parameter view model reach back to this node.
                res.RefAU = this;
                var converted1parameter = res;

                var converted2parameter = new ParameterExtViewModel(
                    new MyCommandParameterInfo(null)
                    {
                        Name = set.Id,
                        ParameterType = tp ?? typeof(String),
                        IsMandatory = set.Mandatory,
                        Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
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
                        IsGroupExpanded = set.IsGroupExpanded,
                        ParentGroupName = set.ParentGroupName
                    }, false);

                converted2parameter.Hwnd = ParentVM.Hwnd;
                converted2parameter.PossibleValues = set.PossibleValues;
                converted2parameter.ExtendedPossibleValues = set.ExtendedPossibleValues;
                converted2parameter.SelectAnyPV = set.SelectAnyPV;
                converted2parameter.DisableQuote = true;
                converted2parameter.RefAU = this;
                if (lst1 != null)
                {
                    // Stored values are matched with a case-sensitive ==, unlike the
                    // case-insensitive deduplication in Fill, so a stored Id "tenant" does not
                    // fill a definition "Tenant".
                    var ff = lst1.Find(z => z.Id == set.Id);
                    if (ff != null)
                    {
                        converted1parameter.InitValue = ff.Val ?? "";
                        converted2parameter.InitValue = converted1parameter.InitValue;
                    }
                }

                converted.Add(converted1parameter);
                converted1.Add(converted2parameter);
            }

            // Replacing the form and nulling its snapshot makes the next CanShowCancelCommand
            // treat the freshly loaded values as unchanged.
            DefaultVariables = new ParameterSetExtViewModel(string.Empty, converted);
            _initialDefaultVariables = null;

            var converted12 = new List<ParameterExtViewModel>();
            var converted13 = new List<ParameterExtViewModel>();
            foreach (var set in _listAUCustomParamsDef)
            {
                // Type resolution follows the same rules as for the default definitions above.
                Type tp = string.IsNullOrWhiteSpace(set.Syntax) ? typeof(string) : Type.GetType(set.Syntax);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("PSCredential"))
                    tp = typeof(PSCredential);
                if (!string.IsNullOrWhiteSpace(set.Syntax) && set.Syntax.Contains("SwitchParameter"))
                    tp = typeof(SwitchParameter);

                var res = new ParameterExtViewModel(
                    new MyCommandParameterInfo(null)
                    {
                        Name = set.Id,
                        ParameterType = tp ?? typeof(String),
                        IsMandatory = set.Mandatory,
                        Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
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
                        IsGroupExpanded = set.IsGroupExpanded,
                        ParentGroupName = set.ParentGroupName
                    }, false);

                res.Hwnd = ParentVM.Hwnd;
                res.PossibleValues = set.PossibleValues;
                res.ExtendedPossibleValues = set.ExtendedPossibleValues;
                res.SelectAnyPV = set.SelectAnyPV;
                res.DisableQuote = true;
                res.RefAU = this;
                var converted1parameter = res;

                var res1 = new ParameterExtViewModel(
                    new MyCommandParameterInfo(null)
                    {
                        Name = set.Id,
                        ParameterType = tp ?? typeof(String),
                        IsMandatory = set.Mandatory,
                        Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()),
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
                        IsGroupExpanded = set.IsGroupExpanded,
                        ParentGroupName = set.ParentGroupName
                    }, false);

                res1.Hwnd = ParentVM.Hwnd;
                res1.PossibleValues = set.PossibleValues;
                res1.ExtendedPossibleValues = set.ExtendedPossibleValues;
                res1.SelectAnyPV = set.SelectAnyPV;
                res1.DisableQuote = true;
                res1.RefAU = this;
                var converted2parameter = res1;
                if (lst2 != null)
                {
                    // Custom values are looked up in CustomSettingsVals with the same
                    // case-sensitive Id match.
                    var ff = lst2.Find(z => z.Id == set.Id);
                    if (ff != null)
                    {
                        converted1parameter.InitValue = ff.Val ?? "";
                        converted2parameter.InitValue = converted1parameter.InitValue;
                    }
                }

                converted12.Add(converted1parameter);
                converted13.Add(converted2parameter);
            }

            // CustomVariables is replaced even when there are no custom definitions, giving an
            // empty parameter set.
            CustomVariables = new ParameterSetExtViewModel(string.Empty, converted12);
            // The custom snapshot is cleared alongside the new form. Both snapshots are consulted
            // by CanShowCancelCommand.
            _initiCustomAUVariables = null;
            // Refreshes all bindings so views pick up the new form objects and the visibility
            // properties that depend on them.
            Notify("");
        }

        public bool IsAdvancedView { get; set; }

        /// <summary>
        /// IsAdvancedView raises no change notification, so this value is re-read only when some
        /// other Notify refreshes the bindings.
        /// </summary>
        public Visibility TopTitleVisiblity => IsAdvancedView ? Visibility.Collapsed : Visibility.Visible;

        public Guid AdminUnitId => _auWQ.AdminUnitId;

        /// <summary>
        /// The setter keeps ItemName in step, which the breadcrumb and tree label use; the baseline
        /// is untouched, so AUsAreEqual reports a change until Save.
        /// </summary>
        public string AdminUnitName
        {
            get => _auWQ.Name;
            set
            {
                _auWQ.Name = value;
                ItemName = _auWQ.Name;
                Notify(nameof(AdminUnitName));
                Notify(nameof(ItemName));
            }
        }
        public int ActiveTabIndex { get; set; }

        /// <summary>
        /// Edits only the working copy; the change counts as unsaved until Save reloads the
        /// baseline.
        /// </summary>
        public string AdminDescription
        {
            get => _auWQ.Description;
            set
            {
                _auWQ.Description = value;
                Notify(nameof(AdminDescription));
            }
        }

        /// <summary>
        /// Returns false, saving nothing, when the new name collides with another unit; otherwise
        /// writes form values into the copy, saves changed adapters, sends the unit and, on
        /// success, reloads it as baseline. With silent set, no message boxes are shown.
        /// </summary>
        public virtual bool Save(bool silent = false)
        {
            var newNameIsNotEquals = false;
            // Both names are trimmed, including the baseline, so "Sales" edited to "Sales " is not
            // treated as a rename.
            _auWQInit.Name = _auWQInit.Name.Trim();
            _auWQ.Name = _auWQ.Name.Trim();
            // This comparison is case-sensitive: changing "Sales" to "sales" sets the rename flag,
            // so caches are cleared later, yet the duplicate check below is skipped because the
            // names match ignoring case, so the unit does not collide with itself.
            if (string.Compare(_auWQInit.Name, _auWQ.Name) != 0)
            {
                newNameIsNotEquals = true;
                // Duplicate names are checked against the server list ignoring case, and only when
                // the name differs from the baseline ignoring case.
                var items = RootNode.GetRootNode().CommunicationManager.GetAdminUnits().Select(x => x.Name).ToList();
                if (items != null && items.Count > 0)
                {
                    if (string.Compare(_auWQInit.Name, _auWQ.Name, true) != 0 && items.Any(o => string.Compare(o, _auWQ.Name, true) == 0))
                    {
                        // Already exists
                        if (!silent)
                        {
                            // The error box appears only when not silent; the method returns false
                            // either way.
                            var messageBoxVM = FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, string.Format(Resources.AdminUnitAlreadyExists, _auWQ.Name));
                        }

                        return false;
                    }
                }
            }

            // SettingsVals is replaced wholesale with the form's current values, each ParamName
            // becoming Id and a null value becoming an empty string.
            if (_hasRulesFormsParams)
            {
                var listV = DefaultVariables.GetParams(true);
                var converted = new List<ExtSetVal>();
                foreach (var v in listV)
                {
                    converted.Add(new ExtSetVal() { Id = v.ParamName, Val = v.Value ?? "" });
                }
                _auWQ.SettingsVals = converted;
            }

            // Custom values replace CustomSettingsVals the same way, but only when custom
            // definitions were found.
            if (_hasCustomParams)
            {
                var listV2 = CustomVariables.GetParams(true);
                var converted = new List<ExtSetVal>();
                foreach (var v in listV2)
                {
                    converted.Add(new ExtSetVal() { Id = v.ParamName, Val = v.Value ?? "" });
                }
                _auWQ.CustomSettingsVals = converted;
            }

            // Adapter changes are saved before the unit itself is sent, and only for adapters that
            // were initialized and report a change.
            if (PolicyAdapter.WasInit)
            {
                if (PolicyAdapter.IsChanged())
                    PolicyAdapter.SaveChanges();
            }

            if (AttributeAdapter.WasInit)
            {
                if (AttributeAdapter.IsChanged())
                    AttributeAdapter.SaveChanges();
            }

            if (ProfileAdapter.WasInit)
            {
                if (ProfileAdapter.IsChanged())
                    ProfileAdapter.SaveChanges();
            }

            // The id is captured now because _auWQ is replaced by the reloaded unit once the
            // update succeeds.
            var auId = _auWQ.AdminUnitId;

            // On a failed update the method returns false with no message and the working copy
            // keeps the user's edits.
            if (RootNode.GetRootNode().CommunicationManager.UpdateAdminUnit(_auWQ))
            {
                RootNode.ClearAdminUnitsCache();
                // A rename clears all caches and asks the parent view model to refresh its node
                // cache, beyond the admin-unit cache cleared on every success.
                if (newNameIsNotEquals)
                {
                    RootNode.ClearCaches();
                    if (ParentVM != null)
                        ParentVM.UpdateNodeCache();
                }
                // The server's copy becomes the new baseline and a copy of it the working unit,
                // and both form snapshots are dropped so the next check re-baselines.
                var auInt = RootNode.GetRootNode().CommunicationManager.GetAdminUnit(auId);
                _auWQInit = auInt;
                _auWQ = auInt.Copy();
                _initialDefaultVariables = null;
                _initiCustomAUVariables = null;
                Notify("");
                Notify(nameof(Icon));
                // The success box is shown unless silent or a stored answer for this message is
                // OK; the answer is stored only when the user ticks the checkbox.
                if (!silent && DoNotShowStatus.Get(Resources.AUSuccessfullyUpdated).MbResult != MessageBoxResult.OK)
                {
                    var oIsChecked = false;
                    var resultMb = FlatMessageBoxViewModel.ShowChecked(ParentVM.Hwnd, MessageBoxType.Question, Resources.MessageBoxCaption, Resources.AUSuccessfullyUpdated, out oIsChecked);
                    if (oIsChecked)
                        DoNotShowStatus.Set(Resources.AUSuccessfullyUpdated, new Status { IsChecked = oIsChecked, MbResult = resultMb });
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Save is enabled exactly when there is something to cancel, so both commands share the
        /// change detection.
        /// </summary>
        private bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }

        /// <summary>
        /// A new command object is created on each read of the property.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Save();
                }, CanShowSaveCommand);
            }
        }

        /// <summary>
        /// Asks the user with a Yes/No box while the parent window is blurred; this method itself
        /// calls no Save, it only reports whether leaving may proceed.
        /// </summary>
        public override bool CanLeaveNode()
        {
            using (var blurer = new ParentBlurer(ParentVM.Hwnd))
            {
                var md = new FlatMessageBox { Owner = ParentVM.Hwnd };
                var mdv = new FlatMessageBoxViewModel
                {
                    Hwnd = md,
                    WindowType = MessageBoxType.Question,
                    ParentHwnd = Hwnd,
                    Title = Resources.MessageBoxCaption,
                    Message = "You have unsaved changes. Click No to return to the screen or Yes to save your chages.",
                    ShowCheckbox = false,
                    MbButton = MessageBoxButton.YesNo
                };

                mdv.WindowType = MessageBoxType.Question;
                md.DataContext = mdv;
                md.ShowDialog();
                // Any result other than Yes, including closing the box, returns false.
                if (mdv.Result != MessageBoxResult.Yes)
                {
                    return false;
                }

                if (Hwnd != null)
                {
                    Hwnd.Show();
                    Hwnd.Focus();
                    Hwnd.Activate();
                    // Setting Topmost on then off raises the window above others without leaving
                    // it pinned on top.
                    Hwnd.Topmost = true;
                    Hwnd.Topmost = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the rename dialog and, when it is confirmed and the new name does not match
        /// another unit ignoring case, applies name and description and saves silently; Save then
        /// repeats the name checks on the trimmed name.
        /// </summary>
        public void RenameAU()
        {
            var md = new RenameRuleDlg();
            md.Owner = ParentVM.Hwnd;
            var vm = new RenameRuleViewModel(this) { Hwnd = md };
            md.DataContext = vm;
            if (md.ShowDialog() == true)
            {
                var items = RootNode.GetRootNode().CommunicationManager.GetAdminUnits().Select(x => x.Name).ToList();

                // The duplicate check is skipped when the new name equals the current one ignoring
                // case, so changing only the letter case is allowed.
                if (string.Compare(AdminUnitName, vm.RuleName, true) != 0 && items != null && items.Count > 0)
                {
                    if (items.Any(o => string.Compare(o, vm.RuleName, true) == 0))
                    {
                        // Already exists
                        var messageBoxVM = FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, string.Format(Resources.AdminUnitAlreadyExists, vm.RuleName));
                        return;
                    }
                }

                AdminUnitName = vm.RuleName;
                AdminDescription = vm.RuleDescription;
                Notify("");

                Save(true);
            }
        }

        /// <summary>
        /// True when the unit appears among the default admin units marked IsSpecial; the list is
        /// queried on every read.
        /// </summary>
        public bool NameIsReadonly
        {
            get
            {
                var result = false;
                if (RootNode.GetDefaultAU(RootNode.GetRootNode().CommunicationManager).Any(m => m.Id == AuWQ.AdminUnitId
                    && m.IsSpecial
                    )
                    )
                {
                    result = true;
                }

                return result;
            }
        }

        /// <summary>
        /// Compares two units by their Newtonsoft JSON text with an ordinal comparison, so any
        /// serialized difference counts, e.g. a name "A" against "a".
        /// </summary>
        protected bool AUsAreEqual(AdminUnitWebQuery au1, AdminUnitWebQuery au2)
        {
            var obj1 = au1.Copy();
            var obj2 = au2.Copy();
            var res1 = Newtonsoft.Json.JsonConvert.SerializeObject(obj1);
            var res2 = Newtonsoft.Json.JsonConvert.SerializeObject(obj2);

            return String.Compare(res1, res2, StringComparison.Ordinal) == 0;
        }

        public ICommand ModifyCustomParams
        {
            get
            {
                return new RCommand(() =>
                {
                    MessageBox.Show("Check");
                }, () => true);
            }
        }

        /// <summary>
        /// Polled as the CanExecute of Save and Cancel, so it also refreshes the brushes and icon
        /// as a side effect. The order of checks is: unit fields, then each initialized adapter,
        /// then the default and custom forms.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            // Raising these on every poll keeps the form brushes and the icon in step with edits
            // without separate change tracking.
            Notify(nameof(DefaultParamsBrush));
            Notify(nameof(CustomParamsBrush));
            Notify(nameof(Icon));
            // A unit field difference returns early, so the form snapshots are not taken on this
            // call.
            if (!AUsAreEqual(_auWQ, _auWQInit)) return true;
            if (PolicyAdapter.WasInit)
            {
                if (PolicyAdapter.IsChanged()) return true;
            }

            if (AttributeAdapter.WasInit)
            {
                if (AttributeAdapter.IsChanged()) return true;
            }

            if (ProfileAdapter.WasInit)
            {
                if (ProfileAdapter.IsChanged()) return true;
            }

            if (_hasRulesFormsParams || _hasCustomParams)
            {
                // Both calls run before the result is combined, so each snapshot is captured on
                // the same pass even when the default form already differs.
                var defaultChanged = VariablesChanged(DefaultVariables, ref _initialDefaultVariables);
                var customChanged = VariablesChanged(CustomVariables, ref _initiCustomAUVariables);
                return defaultChanged || customChanged;
            }

            return false;
        }

        /// <summary>
        /// Returns false when the form is missing or not yet initialized; on the first call with no
        /// snapshot it records the current values as the baseline and so reports no change, and
        /// later calls compare against that baseline.
        /// </summary>
        private bool VariablesChanged(ParameterSetExtViewModel variables, ref List<CmdLetParamsInfo> initial)
        {
            if (variables == null || !variables.WasInitialized) return false;
            var post = variables.GetParams(true);
            if (initial == null)
                initial = variables.GetParams(true);
            return !SettingsAreEqual(initial, post);
        }

        /// <summary>
        /// A null list on either side counts as equal; otherwise the lists are compared by their
        /// JSON text with an ordinal comparison.
        /// </summary>
        protected bool SettingsAreEqual(List<CmdLetParamsInfo> rule1, List<CmdLetParamsInfo> rule2)
        {
            if (rule1 == null || rule2 == null) return true;
            var res2 = Newtonsoft.Json.JsonConvert.SerializeObject(rule1);
            var res1 = Newtonsoft.Json.JsonConvert.SerializeObject(rule2);
            return String.Compare(res1, res2, StringComparison.Ordinal) == 0;
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(Cancel, CanShowCancelCommand);
            }
        }

        /// <summary>
        /// Restores the working copy from the baseline, rebuilds the forms, which also clears their
        /// snapshots, and reloads only those adapters that were initialized and changed.
        /// </summary>
        protected virtual void Cancel()
        {
            _auWQ = _auWQInit.Copy();
            if (_hasCustomParams || _hasRulesFormsParams)
                FillForms();
            if (PolicyAdapter.WasInit)
            {
                if (PolicyAdapter.IsChanged())
                    PolicyAdapter.FillDelegation();
            }

            if (AttributeAdapter.WasInit)
            {
                if (AttributeAdapter.IsChanged())
                    AttributeAdapter.FillPolicy();
            }

            if (ProfileAdapter.WasInit)
            {
                if (ProfileAdapter.IsChanged())
                    ProfileAdapter.Cancel();
            }

            Notify("");
        }

        public ParameterSetExtViewModel DefaultVariables { get; protected set; }

        public ParameterSetExtViewModel CustomVariables { get; protected set; }

        /// <summary>
        /// Collapsed when there is no default form or it has no parameters; NoParamsVisibility is
        /// its inverse.
        /// </summary>
        public Visibility DefaultParamsVisibility => DefaultVariables == null
            || DefaultVariables.Parameters == null
            || DefaultVariables.Parameters.Count <= 0
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility NoParamsVisibility => DefaultParamsVisibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;

        /// <summary>
        /// The custom section is always visible, so CustomMinHeight is always 90.
        /// </summary>
        public Visibility CustomParamsVisibility => Visibility.Visible;

        public double DefaultMinHeight => 90;

        public double CustomMinHeight => CustomParamsVisibility == Visibility.Visible ? 90 : 0;

        /// <summary>
        /// Static brushes are shared by every node instance.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80)); // #00B050
        private static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        /// <summary>
        /// Black when there are no form parameters or the form is not yet initialized, yellow when
        /// a mandatory value is blank, green otherwise; re-read each time CanShowCancelCommand
        /// notifies it.
        /// </summary>
        public Brush DefaultParamsBrush
        {
            get
            {
                if (_hasRulesFormsParams && _listAUParamsDef != null)
                {
                    if (DefaultVariables == null || !DefaultVariables.WasInitialized)
                        return Brushes.Black;
                    if (!AllMandatoryIsSet(DefaultVariables.GetParams(true), _listAUParamsDef))
                        return YellowBrush;
                    return GreenBrush;
                }

                return Brushes.Black;
            }
        }

        public Brush CustomParamsBrush
        {
            get
            {
                if (_hasCustomParams && _listAUCustomParamsDef != null)
                {
                    if (CustomVariables == null || !CustomVariables.WasInitialized)
                        return Brushes.Black;
                    if (!AllMandatoryIsSet(CustomVariables.GetParams(true), _listAUCustomParamsDef))
                        return YellowBrush;
                    return GreenBrush;
                }

                return Brushes.Black;
            }
        }

        /// <summary>
        /// Returns true for null or empty values or a null definition list. Each value is matched
        /// to a definition by case-sensitive id, and false is returned when a mandatory one is
        /// blank; e.g. mandatory "Tenant" with value " " fails, while a value named "tenant" finds
        /// no definition and passes.
        /// </summary>
        internal static bool AllMandatoryIsSet(List<CmdLetParamsInfo> vals, List<PoShSetting> definition)
        {
            if (vals == null || vals.Count == 0 || definition == null)
                return true;

            foreach (var v in vals)
            {
                var eq = definition.Find(f => String.CompareOrdinal(f.Id, v.ParamName) == 0);
                if ((eq != null) && (eq.Mandatory) && string.IsNullOrWhiteSpace(v.Value))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The three adapters are created in the constructor and cannot be replaced from outside
        /// the class.
        /// </summary>
        public PolicyAdapterWQAdminUnit PolicyAdapter { get; private set; }

        public AttributeAdapterWQAdminUnit AttributeAdapter { get; private set; }

        public ProfileAdapterWQAdminUnit ProfileAdapter { get; private set; }
    }
}
