/*
 * Builds an editable parameter set from a list of setting definitions and reads the edited values
 * back as id/value pairs. FillSettings must run before SettingsValues or GetResult are used,
 * because it creates the parameter set view model that both read. Each definition becomes a view
 * model whose type is resolved from its Syntax string and whose initial value comes from a
 * dictionary keyed by the setting Id. Picker changes raised by the set go through
 * PickerValueChanged to a private hook. UpdateParameterValue overwrites a named parameter only
 * while it is blank or still holds a given default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Windows;

using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;

using System.Security;

namespace Cyverex.PolicyManagerUI
{
    public class ExtCopyToScopeSettings : LeftTreeItem
    {
        /// <summary>
        /// Null until FillSettings runs, and replaced by a new set on each FillSettings call.
        /// </summary>
        protected ParameterSetExtViewModel _settingsValues = null;
        private List<CmdLetParamsInfo> _initialSettingsParam = null;
        /// <summary>
        /// Holds a reference to the definitions from the most recent FillSettings call.
        /// </summary>
        private List<PoShSetting> _listSettingDef = null;

        public ExtCopyToScopeSettings()
            : base()
        {
        }
        /// <summary>
        /// Copied into each parameter view model's Hwnd when FillSettings creates it, so it must be
        /// set before FillSettings runs.
        /// </summary>
        public System.Windows.Window ParentWnd { get; set; }

        public ParameterSetExtViewModel SettingsValues
        {
            get
            {
                return _settingsValues;
            }
        }

        public List<ExtSetVal> GetResult()
        {
            List<ExtSetVal> ret = new List<ExtSetVal>();

            List<CmdLetParamsInfo> newParams = _settingsValues.GetParams(true);
            // An empty parameter list gives an empty result list.
            if (newParams.Count > 0)
            {
                foreach (CmdLetParamsInfo item in newParams)
                {
                    // A null value is stored as an empty string, so Val is never null. For
                    // example, a parameter named Server with value null yields Id "Server" and Val
                    // "".
                    ret.Add(new ExtSetVal() { Id = item.ParamName, Val = (item.Value ?? "") });
                }
            }

            return ret;
        }

        public void FillSettings(List<PoShSetting> listSettingDef, Dictionary<string, string> values)
        {
            _listSettingDef = listSettingDef;

            List<ParameterExtViewModel> groupParameters;
            List<ParameterExtViewModel> groupParametersRo;

            groupParameters = new List<ParameterExtViewModel>();
            groupParametersRo = new List<ParameterExtViewModel>();

            foreach (PoShSetting poshParam in _listSettingDef)
            {
                // A blank Syntax means string. Otherwise Type.GetType resolves the name and
                // returns null if it cannot, and the null falls back to string when the view model
                // is built.
                Type typeToTest = string.IsNullOrWhiteSpace(poshParam.Syntax) ? typeof(string) : System.Type.GetType(poshParam.Syntax);
                // A substring match is used here because Type.GetType without an
                // assembly-qualified name does not search the PowerShell assembly. If Syntax
                // contains both names, the SwitchParameter check below runs later and wins.
                if (!string.IsNullOrWhiteSpace(poshParam.Syntax) && poshParam.Syntax.Contains("PSCredential"))
                    typeToTest = typeof(System.Management.Automation.PSCredential);
                if (!string.IsNullOrWhiteSpace(poshParam.Syntax) && poshParam.Syntax.Contains("SwitchParameter"))
                    typeToTest = typeof(System.Management.Automation.SwitchParameter);

                ParameterExtViewModel pvmod = new ParameterExtViewModel(new MyCommandParameterInfo(null) { Name = poshParam.Id, IsMandatory = poshParam.Mandatory, ParameterType = (typeToTest ?? typeof(System.String)), Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()), PossibleValues = poshParam.PossibleValues, ExtendedPossibleValues = poshParam.ExtendedPossibleValues, SelectAnyPV = poshParam.SelectAnyPV }, string.Empty, new PoShParameter() { Label = poshParam.Name, ValuePicker = poshParam.ValuePicker, ValuePickerOptions = poshParam.ValuePickerOptions, AltValuePicker = poshParam.AltValuePicker, AltValuePickerOptions = poshParam.AltValuePickerOptions, Name = poshParam.Id, PossibleValues = poshParam.PossibleValues, ExtendedPossibleValues = poshParam.ExtendedPossibleValues, SelectAnyPV = poshParam.SelectAnyPV, TopLabel = poshParam.TopLabel, BottomLabel = poshParam.BottomLabel, GroupName = poshParam.GroupName, IsGroupExpanded = poshParam.IsGroupExpanded }, false);
                pvmod.Hwnd = ParentWnd;
                pvmod.DisableQuote = true;
                pvmod.RefExtSettings = null;

                // A second view model with identical settings is built for each definition and
                // collected in groupParametersRo, in the same order as the editable list.
                ParameterExtViewModel pvmodRo = new ParameterExtViewModel(new MyCommandParameterInfo(null) { Name = poshParam.Id, IsMandatory = poshParam.Mandatory, ParameterType = (typeToTest ?? typeof(System.String)), Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>()), PossibleValues = poshParam.PossibleValues, ExtendedPossibleValues = poshParam.ExtendedPossibleValues, SelectAnyPV = poshParam.SelectAnyPV }, string.Empty, new PoShParameter() { Label = poshParam.Name, ValuePicker = poshParam.ValuePicker, ValuePickerOptions = poshParam.ValuePickerOptions, AltValuePicker = poshParam.AltValuePicker, AltValuePickerOptions = poshParam.AltValuePickerOptions, Name = poshParam.Id, PossibleValues = poshParam.PossibleValues, ExtendedPossibleValues = poshParam.ExtendedPossibleValues, SelectAnyPV = poshParam.SelectAnyPV, TopLabel = poshParam.TopLabel, BottomLabel = poshParam.BottomLabel, GroupName = poshParam.GroupName, IsGroupExpanded = poshParam.IsGroupExpanded }, false);
                pvmodRo.Hwnd = ParentWnd;
                pvmodRo.DisableQuote = true;
                pvmodRo.RefExtSettings = null;

                // Ids that are absent from values get no InitValue. The lookup uses whatever
                // comparer the caller's dictionary was built with.
                if (values.ContainsKey(poshParam.Id))
                {
                    pvmod.InitValue = values[poshParam.Id];
                    pvmodRo.InitValue = pvmod.InitValue;
                }
                groupParameters.Add(pvmod);
                groupParametersRo.Add(pvmodRo);
            }
            // Only the editable list goes into the set. The handler is attached to the new set
            // instance each time FillSettings runs.
            _settingsValues = new ParameterSetExtViewModel(String.Empty, groupParameters);
            _settingsValues.PickerValueChangedEvent += new PickerValueChanged(this.PickerValueChanged);

            _initialSettingsParam = null;
            Notify("");
        }

        /// <summary>
        /// Virtual, so a derived class can react to picker changes. The base version passes the
        /// parameter name and value to the hook.
        /// </summary>
        public virtual void PickerValueChanged(object sender, PickerValueInformArgs e)
        {
            HardcodeChangesForPickerBehaviour(e.ParamName, e.ParamValue);
        }
        /// <summary>
        /// Names are matched case-insensitively. A parameter is replaced only if its value is null,
        /// whitespace, or ordinally equal to defaultValue. For example, with default "389", a
        /// current value of "389" becomes paramVal, while "636" is left as is and the scan
        /// continues. The loop stops at the first replacement, and enforceInit also sets InitValue
        /// to the new value.
        /// </summary>
        protected void UpdateParameterValue(string name, string paramVal, string defaultValue, bool enforceInit = false)
        {
            if ((_settingsValues != null) && (_settingsValues.Parameters != null))
            {
                foreach (ParameterExtViewModel item in _settingsValues.Parameters)
                {
                    if (item.Parameter != null)
                        if (string.Compare(name, item.Parameter.Name, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // update value
                            if (((item.Value != null) && (string.CompareOrdinal((string)item.Value, defaultValue) == 0)) || (string.IsNullOrWhiteSpace(item.Value as string)))
                            {
                                item.Value = paramVal;

                                if (!enforceInit)
                                    break;

                                item.InitValue = paramVal;
                                break;
                            }
                        }
                }
            }
            Notify("");
        }

        public bool IsInitialConfigurationMode { get; set; }

        /// <summary>
        /// Turns a dotted DNS name into LDAP domain components. For example, "corp.example.com"
        /// becomes "DC=corp,DC=example,DC=com". Blank input returns an empty string, and an empty
        /// segment gives "DC=" with nothing after it.
        /// </summary>
        private static string GetDomainDN(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return string.Empty;

            List<string> path = domain.Split('.').ToList();
            for (int i = 0; i < path.Count; i++)
            {
                path[i] = "DC=" + path[i];
            }

            return string.Join(",", path);
        }

        public void SetInitialHardcodedValues()
        {
        }

        private void HardcodeChangesForPickerBehaviour(string param, string paramValue)
        {
        }
    }
}
