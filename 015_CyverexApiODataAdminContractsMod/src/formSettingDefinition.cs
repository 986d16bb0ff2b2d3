/*
 * Describes one field of a settings form: its Id and name, syntax, default, value pickers,
 * possible values, labels, grouping and a bit set of special behaviours in Flags.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Bits 0 to 10 hold the edit, picker and button kinds, and bits 16 to 19 and bit 31 hold the
    /// remaining flags; values combine with OR, for example IntEdit | Mandatory is 1 + 65536 =
    /// 65537.
    /// </summary>
    [System.Flags]
    public enum specialSettingType
    {
        None = 0b_0000_0000_0000_0000_0000_0000_0000_0000,
        IntEdit = 0b_0000_0000_0000_0000_0000_0000_0000_0001,
        LongEdit = 0b_0000_0000_0000_0000_0000_0000_0000_0010,
        DecimalEdit = 0b_0000_0000_0000_0000_0000_0000_0000_0100,
        EmailEdit = 0b_0000_0000_0000_0000_0000_0000_0000_1000,
        UrlEdit = 0b_0000_0000_0000_0000_0000_0000_0001_0000,
        FileOpenEdit = 0b_0000_0000_0000_0000_0000_0000_0010_0000,
        FileSaveAsEdit = 0b_0000_0000_0000_0000_0000_0000_0100_0000,
        FolderEdit = 0b_0000_0000_0000_0000_0000_0000_1000_0000,
        NumericUDEdit = 0b_0000_0000_0000_0000_0000_0001_0000_0000,
        AdminUnitPicker = 0b_0000_0000_0000_0000_0000_0010_0000_0000,
        Button = 0b_0000_0000_0000_0000_0000_0100_0000_0000,

        Mandatory = 0b_0000_0000_0000_0001_0000_0000_0000_0000,
        GCPicker = 0b_0000_0000_0000_0010_0000_0000_0000_0000,
        SettingBinaryValue = 0b_0000_0000_0000_0100_0000_0000_0000_0000,
        AadUser = 0b_0000_0000_0000_1000_0000_0000_0000_0000,
        /// <summary>
        /// Bit 31 does not fit a positive int literal, so the unchecked cast turns it into
        /// int.MinValue, and any Flags value that includes it is negative.
        /// </summary>
        ExcludeJSONSERVER = unchecked((int)0b_1000_0000_0000_0000_0000_0000_0000_0000),
    }

    public class formSettingDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Syntax { get; set; }
        public string Default { get; set; }
        /// <summary>
        /// This bool is separate from the Mandatory bit of Flags, and nothing here keeps the two in
        /// step.
        /// </summary>
        public bool Mandatory { get; set; }
        public string ValuePicker { get; set; }
        public string ValuePickerOptions { get; set; }
        public string AlternativeValuePicker { get; set; }
        public string AlternativeValuePickerOptions { get; set; }
        public string Render { get; set; }
        public IEnumerable<string> PossibleValues { get; set; }
        public IEnumerable<string> SharedPossibleValues { get; set; }
        public IEnumerable<nameValuePair> ExtendedPossibleValues { get; set; }
        public bool SelectAnyPV { get; set; }
        public string TopLabel { get; set; }
        public string BottomLabel { get; set; }
        public string SettingsGroup { get; set; }
        public bool IsGroupExpanded { get; set; }
        public string ParentSettingsGroup { get; set; }
        public specialSettingType Flags { get; set; }
    }
}
