/*
 * Partial override for a form setting matched by Id: picker fields, settings group, extra possible
 * values and two Replace switches for the value lists.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class formSettingOverride
    {
        public string Id { get; set; }
        public string ValuePicker { get; set; }
        public string ValuePickerOptions { get; set; }
        public string AlternativeValuePicker { get; set; }
        public string SettingsGroup { get; set; }
        public string AlternativeValuePickerOptions { get; set; }
        public IEnumerable<string> SharedPossibleValues { get; set; }
        public IEnumerable<nameValuePair> ExtendedPossibleValues { get; set; }
        public bool ReplacePossibleValues { get; set; }
        public bool ReplaceSharedPossibleValues { get; set; }
        /// <summary>
        /// The nullable bools keep an unset value (null) apart from an explicit false.
        /// </summary>
        public bool? Mandatory { get; set; }
        public bool? SelectAnyPV { get; set; }
    }
}
