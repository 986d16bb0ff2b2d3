/*
 * A view model for a dialog that edits one attribute policy across several selected attributes at
 * once. For each setting, a Modify switch says whether the dialog changes it, a Has switch says
 * whether to set it or clear it, and a value property holds the new value. OkCommand closes the
 * window with a true DialogResult, but only once CanOkCommand finds something to apply.
 * RemoveCommand also closes with true and sets DoClearPolicy. GetAttributePolicyDetails then turns
 * these switches into a policy for one attribute, either on top of an existing policy or as a new
 * one. Generation may hold rule markup edited through the expression builder, and
 * GenerationDisplay and the two visibility properties are derived from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using System.Windows;
using System.Linq.Expressions;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    class AttributePolicySettingsMultiViewModel : VMBase
    {
        #region Fields
        ParameterSetExtViewModel _licenseVariables;
        #endregion
        #region Properties
        #region switcheers
        /// <summary>
        /// Has switches only matter when the matching Modify switch is on: true writes the value,
        /// false clears the setting to null.
        /// </summary>
        public bool HasMinValue { get; set; }
        public bool HasMaxValue { get; set; }
        public bool HasMask { get; set; }
        public bool HasAltLablel { get; set; }
        public bool HasGenerationValue { get; set; }
        public bool HasProhibitedValue{ get; set; }
        public bool HasDefaultValue { get; set; }
        public bool HasPossValue { get; set; }

        /// <summary>
        /// A Modify switch that is off leaves the setting as it was on an existing policy, and
        /// leaves it null on a new one.
        /// </summary>
        public bool ModifyIsRequired { get; set; }
        public bool ModifyIsReadOnly { get; set; }
        public bool ModifyIsHidden { get; set; }
        public bool ModifyMinValue { get; set; }
        public bool ModifyMaxValue { get; set; }
        public bool ModifyMask { get; set; }
        public bool ModifyGeneration { get; set; }
        public bool ModifyDefaultValue { get; set; }
        public bool ModifyPossValue { get; set; }
        /// <summary>
        /// These flags are written to the policy as true or null, never false.
        /// </summary>
        public bool IsRequired { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public bool AllowManual { get; set; }
        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }

        public string Mask { get; set; }
        public string AltLablel { get; set; }
        public string MaskError { get; set; }
        public string ProhibitedChars { get; set; }
        public string Generation { get; set; }

        /// <summary>
        /// Rule markup is parsed as a single line with CR and LF removed. The result is the rule's
        /// DisplayName, or the generated expression when that name is blank. Plain text, an empty
        /// Generation or a parse failure (which is logged) all give an empty string.
        /// </summary>
        public string GenerationDisplay {
            get {
                // Matches either an opening tag with attributes or a self-closing empty tag. For
                // example, "<GenerationExpresionRule Name=...>" matches, while a plain "GivenName
                // Surname" does not.
                if (!string.IsNullOrWhiteSpace(Generation) && (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))  {
                    try
                    {
                        var rule = GenerationExpresionRule.FromXml(Generation.Trim().Replace("\r", "").Replace("\n", ""));
                        if (string.IsNullOrWhiteSpace(rule.DisplayName))
                            return rule.GetGenerationExpression();
                        else
                            return rule.DisplayName;
                    } catch(Exception ex) {
                        PM.GetLog().Trace(ex, nameof(GenerationDisplay));
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Always the opposite of ShowBuilderGenerationRule, so exactly one of the two generation
        /// views is visible.
        /// </summary>
        public Visibility ShowGenricGenerationRule {
            get {
                return ShowBuilderGenerationRule != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public Visibility ShowBuilderGenerationRule {
            get {
                // Uses the same markup test as GenerationDisplay, so a rule the display shows is
                // also the one that turns on the builder view.
                if (string.IsNullOrWhiteSpace(Generation) || (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) == -1 && Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) == -1))
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public ICommand EditGenerationExpression
        {
            get
            {
                // A new command object is built on every read of the property.
                return new RCommand(delegate
                    {
                        // The existing Generation is handed to the builder only when it is rule
                        // markup. Plain text starts the builder empty.
                        bool rule = !string.IsNullOrWhiteSpace(Generation) && (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1);
                        
                        ExpressionBuilderDlg expressionBuilderWindow = new ExpressionBuilderDlg {Owner = Hwnd};
                        ExpressionBuilderViewModel Vm = new ExpressionBuilderViewModel(expressionBuilderWindow, rule? Generation : string.Empty, "GivenName,Initials,Surname,Ticket,DisplayName,SamAccountName,UserPrincipalName", "MultiSelect", string.Empty);
                        expressionBuilderWindow.DataContext = Vm;
                        if (expressionBuilderWindow.ShowDialog() == true)
                        {
                            // The Javascript holder becomes the new Generation, flattened to one
                            // line, and a blank result clears it. Cancelling the dialog leaves
                            // Generation untouched.
                            string javaScript = Vm.GetExpressionHolder("Javascript");
                            if (string.IsNullOrWhiteSpace(javaScript))
                                Generation = string.Empty;
                            else 
                                Generation = javaScript.Trim().Replace("\r", "").Replace("\n", "");
                            // Generation is an auto-property that raises no change itself, so it
                            // and every property derived from it are announced here for the
                            // bindings to re-read.
                            Notify(() => ShowGenricGenerationRule);
                            Notify(() => ShowBuilderGenerationRule);
                            Notify(() => Generation);
                            Notify(() => GenerationDisplay);
                        }
                }, () => true);
            }
        }

        public string Default { get; set; }
        public string PossibleValues { get; set; }

        public ParameterSetExtViewModel LicenseVariables { get { return _licenseVariables; } }
        List<CmdLetParamsInfo> _initialLicenseVariables;

        public bool EnablePolicyControls { get; set; }
        
        /// <summary>
        /// OK and Remove both set DialogResult to true, so this flag is the only way to tell a
        /// removal from an apply.
        /// </summary>
        public bool DoClearPolicy { get; set; } = false;

        public int SelectedItems { get; set; }
        /// <summary>
        /// With 3 ids this reads "Attribute Policy Setting for 3 selected attributes."
        /// </summary>
        public string Caption { get { return $"Attribute Policy Setting for {SelectedItems} selected attributes.";  } }
        #endregion
        #endregion
        bool _editmode;
        ConfigWindowViewModel _parentVm;

        public Window Hwnd { get; set; }

        public bool ShowAzurePikerSelectorWithAllOption { get; set; } = false;

        HashSet<string> _selectedIds;
        /// <summary>
        /// selectedIds must not be null, since its Count is read at once. SelectedItems is a
        /// snapshot and does not follow later changes to the set.
        /// </summary>
        public AttributePolicySettingsMultiViewModel(Window hwnd,  ConfigWindowViewModel parentVm,  HashSet<string> selectedIds)
        {
            _selectedIds = selectedIds;
            _parentVm = parentVm;
            Hwnd = hwnd;
            SelectedItems = _selectedIds.Count;
        }

        #region Helpers
        public bool IsShowAzureAUPicker(string propId)
        {
            // && binds tighter than ||, so "AzureAdminUnit" and "AzureAdminUnits" always return
            // true. Other ids in AzureAUselectPropertiesArray return true only while
            // ShowAzurePikerSelectorWithAllOption is set.
            return propId == "AzureAdminUnit" || propId == "AzureAdminUnits" || PSAttrPolicyItem.AzureAUselectPropertiesArray.Contains(propId) && ShowAzurePikerSelectorWithAllOption;
        }
        /// <summary>
        /// With oldValues null, a new policy is built by the other overload. Otherwise the policy
        /// is derived from ObjectCopier.Clone(oldValues), and only the settings whose Modify switch
        /// is on are changed. Azure admin unit properties keep only the three flags.
        /// </summary>
        public AttributePolicyDetails GetAttributePolicyDetails(AttributePolicyDetails oldValues, string propId, bool onnlySecSettings)
        {
            if (IsShowAzureAUPicker(propId))
            {
                if (oldValues == null)
                {
                    // The overload may have filled value settings, so they are nulled again here,
                    // leaving only IsRequired, IsHidden and IsReadOnly.
                    var newRule = GetAttributePolicyDetails(propId, onnlySecSettings);
                    newRule.AllowManual = null;
                    newRule.AltGenerationPolicy = null;
                    newRule.CustomPolicy = null;
                    newRule.DefaultValue = null;
                    newRule.Generation = null;
                    newRule.PossibleValues = null;
                    newRule.ProhibitChars = null;
                    newRule.MinValue = null;
                    newRule.MaxValue = null;
                    newRule.Mask = null;
                    newRule.MaskError = null;

                    return newRule;
                }
                else
                {
                    var newRule = ObjectCopier.Clone(oldValues);
                    if (ModifyIsRequired)
                        newRule.IsRequired = IsRequired ? true : (bool?)null;
                    if (ModifyIsReadOnly)
                        newRule.IsReadOnly = IsReadOnly ? true : (bool?)null;
                    if (ModifyIsHidden)
                        newRule.IsHidden = IsHidden ? true : (bool?)null;

                    // On an existing Azure rule, the value settings are cleared whatever the
                    // Modify switches say. PossibleValues and OvrLabel carry over from the old
                    // rule in this branch.
                    newRule.AllowManual = null;
                    newRule.AltGenerationPolicy = null;
                    newRule.CustomPolicy = null;
                    newRule.DefaultValue = null;
                    newRule.Generation = null;
                    newRule.ProhibitChars = null;
                    newRule.MinValue = null;
                    newRule.MaxValue = null;
                    newRule.Mask = null;
                    newRule.MaskError = null;

                    return newRule;
                }
            }

            if (oldValues == null)
                return GetAttributePolicyDetails(propId, onnlySecSettings);
            else
            {
                var newRule = ObjectCopier.Clone(oldValues);
                if (ModifyIsRequired)
                    newRule.IsRequired = IsRequired ? true : (bool?)null;
                if (ModifyIsReadOnly)
                    newRule.IsReadOnly = IsReadOnly ? true : (bool?)null;
                if (ModifyIsHidden)
                    newRule.IsHidden = IsHidden ? true : (bool?)null;

                // For "LicenseOptions", or when only security settings are asked for, just the
                // three flags can change.
                if (propId != "LicenseOptions" && !onnlySecSettings)
                {
                    // For example, with ModifyMinValue on, HasMinValue off and an old MinValue of
                    // 5, MinValue becomes null. With ModifyMinValue off it stays 5.
                    if (ModifyMinValue) newRule.MinValue = HasMinValue ? MinValue : null;
                    if(ModifyMaxValue) newRule.MaxValue = HasMaxValue ? MaxValue : null;
                    if (ModifyMask)
                    {
                        if (HasMask)
                        {
                            newRule.Mask = !string.IsNullOrWhiteSpace(Mask) ? Mask.Trim() : null;
                            // The placeholder text is stored whenever HasMask is on and MaskError
                            // is blank, even if a blank Mask leaves Mask null.
                            newRule.MaskError = !string.IsNullOrWhiteSpace(MaskError) ? MaskError.Trim() : "<The special format required>";
                        }
                        else
                        {
                            newRule.Mask = null;
                            newRule.MaskError = null;
                        }
                    }
                    if(ModifyGeneration)
                        if (HasGenerationValue)
                            newRule.Generation = !string.IsNullOrWhiteSpace(Generation) ? Generation.Trim() : null;
                        else
                            newRule.Generation = null;
                    if(ModifyDefaultValue)
                        if (HasDefaultValue)
                            newRule.DefaultValue = !string.IsNullOrWhiteSpace(Default) ? Default.Trim() : null;
                        else
                            newRule.DefaultValue = null;
                    // AllowManual is only rewritten while HasPossValue is on, and it is set only
                    // when the resulting PossibleValues is non-blank. Turning HasPossValue off
                    // clears PossibleValues but keeps the old AllowManual.
                    if(ModifyPossValue)
                        if (HasPossValue)
                        {
                            newRule.PossibleValues = !string.IsNullOrWhiteSpace(PossibleValues) ? PossibleValues.Trim() : null;
                            if(!string.IsNullOrWhiteSpace(newRule.PossibleValues)) 
                                newRule.AllowManual = AllowManual ? true : (bool?)null;
                            else
                                newRule.AllowManual = null;
                        }
                        else
                            newRule.PossibleValues = null;
                }

                return newRule;
            }
        }

        /// <summary>
        /// Each value needs both its Modify and Has switches, plus non-blank text where it applies.
        /// Text values are trimmed. OvrLabel and CustomPolicy always stay null.
        /// </summary>
        public AttributePolicyDetails GetAttributePolicyDetails(string propId, bool onnlySecSettings)
        {

            var res = new AttributePolicyDetails()
            {
                IsRequired = ModifyIsRequired && IsRequired ? true : (bool?)null,
                IsHidden = ModifyIsHidden && IsHidden ? true : (bool?)null,
                IsReadOnly = ModifyIsReadOnly && IsReadOnly ? true : (bool?)null,
                MinValue = null,
                MaxValue = null,
                Mask = null,
                MaskError = null,
                DefaultValue = null,
                PossibleValues = null,
                Generation = null,
                OvrLabel = null,
                CustomPolicy = null,
                AllowManual = null
            };
            if (propId != "LicenseOptions" && !onnlySecSettings)
            {
                res.MinValue = ModifyMinValue && HasMinValue ? MinValue : null;
                res.MaxValue = ModifyMaxValue && HasMaxValue ? MaxValue : null;
                res.Mask = ModifyMask && HasMask && !string.IsNullOrWhiteSpace(Mask) ? Mask.Trim() : null;
                // Like the merge path, this stores the placeholder error whenever the mask is
                // switched on and MaskError is blank, even if Mask ends up null.
                res.MaskError = ModifyMask && HasMask ? (!string.IsNullOrWhiteSpace(MaskError) ? MaskError.Trim() : "<The special format required>") : null;
                res.DefaultValue = ModifyDefaultValue && HasDefaultValue && !string.IsNullOrWhiteSpace(Default) ? Default.Trim() : null;
                res.PossibleValues = ModifyPossValue && HasPossValue && !string.IsNullOrWhiteSpace(PossibleValues) ? PossibleValues.Trim() : null;
                // AllowManual is set only when a non-blank PossibleValues survived the checks
                // above. Otherwise it stays null.
                if(!string.IsNullOrWhiteSpace(res.PossibleValues) && ModifyPossValue)
                    res.AllowManual = AllowManual ? true : (bool?)null;
                res.Generation = ModifyGeneration && HasGenerationValue && !string.IsNullOrWhiteSpace(Generation) ? Generation.Trim() : null;

            }
            return res;
        }

        protected bool SettingsAreEqual(List<CmdLetParamsInfo> rule1, List<CmdLetParamsInfo> rule2)
        {
            // A null list on either side counts as equal.
            if (rule1 == null || rule2 == null)
                return true;

            // The lists are compared as serialized strings with an ordinal comparison, so a
            // different item order makes them unequal.
            string jsonRule1 = ObjectCopier.Serialize(rule1);
            string jsonRule2 = ObjectCopier.Serialize(rule2);

            return string.Compare(jsonRule1, jsonRule2, StringComparison.Ordinal) == 0;
        }

        #endregion
        #region Commands
        public bool CanOkCommand()
        {
            // OK is enabled if any Modify switch is on, or any flag is set, or any setting has its
            // Has switch on with a usable value. For example, with every Modify switch off,
            // HasMinValue on and MinValue 0, that term does not enable OK, but a MinValue of 3
            // does.
            if (!(ModifyIsRequired || IsRequired) &&
                !(ModifyIsHidden || IsHidden) &&
                !(ModifyIsReadOnly || IsReadOnly) &&
                !(ModifyMinValue || (HasMinValue && MinValue > 0)) &&
                !(ModifyMaxValue || (HasMaxValue && MaxValue > 0)) &&
                !(ModifyMask || (HasMask && !string.IsNullOrWhiteSpace(Mask))) &&
                !(ModifyGeneration || (HasGenerationValue && !string.IsNullOrWhiteSpace(Generation))) &&
                !(ModifyDefaultValue || (HasDefaultValue && !string.IsNullOrWhiteSpace(Default))) &&
                !(ModifyPossValue || (HasPossValue && !string.IsNullOrWhiteSpace(PossibleValues))))
                return false;
            return true;
        }

        /// <summary>
        /// Guarded by CanOkCommand. Setting DialogResult requires the window to have been opened
        /// with ShowDialog.
        /// </summary>
        public ICommand OkCommand { get { return new RCommand(() =>
        {
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }
        , CanOkCommand); } }

        public bool CanRemoveCommand()
        {
            return true;
        }

        public ICommand RemoveCommand { get { return new RCommand(() =>
        {
            // Set before closing, so that DoClearPolicy is already true when the owner's
            // ShowDialog call returns true.
            DoClearPolicy = true;
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }
        , () => true); } }

        #endregion
    }
}
