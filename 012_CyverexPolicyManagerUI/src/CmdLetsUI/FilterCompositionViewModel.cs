/*
 * Backs a dialog where the user builds a list of filter conditions and turns them into a
 * PowerShell-style filter expression. Each condition has a field, an operator, a value, a link to
 * the next condition and an optional group id. The constructor builds a WhereStragtegy that every
 * ConditionItem shares, then restores earlier conditions from stored XML through the static
 * serializer. Commands add conditions, group or ungroup checked runs of them, and close the window
 * with a dialog result; GroupUngroupStatus reads each item's IsChecked and GroupId to enable
 * grouping and label its button. GetObjectHolder renders the expression through
 * GetResultRuleString in the chosen format and serializes it with the conditions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class FilterCompositionViewModel : VMBase
    {
        /// <summary>
        /// Tokens that stay unquoted when QuoteVariablesExceptList is on; they are matched against
        /// the whole value, ignoring case, so "$true" also counts.
        /// </summary>
        private static List<string> QuoteVariablesExceptListTokrens =
                       new List<string>(new string[] { "$True", "$False", "$Null" });

        /// <summary>
        /// Read only in the FilterSyntaxBrace format: when true, a value starting with "$" that is
        /// not one of the listed tokens is wrapped in double quotes.
        /// </summary>
        public bool QuoteVariablesExceptList { get; set; }

        /// <summary>
        /// Read only by the non-RuleSyntax formats, where it wraps the field or manual field in
        /// double quotes as written, with no trimming and no check for quotes already present.
        /// </summary>
        public bool QuoteLeftOperand { get; set; }

        /// <summary>
        /// Chooses the output shape of GetResultRuleString: RuleSyntax gives braces and "$_."
        /// prefixes, FilterSyntaxBrace gives braces without prefixes, and any other value gives
        /// single quotes without prefixes.
        /// </summary>
        public ResultRuleStringFormat RuleStringFormat { get; set; }

        /// <summary>
        /// One strategy instance is passed to every ConditionItem this view model creates, and it
        /// supplies the operators and possible values that AddCondition uses as defaults.
        /// </summary>
        private WhereStragtegy _whereStrategy;
        public WhereStragtegy WhereStrategy { get { return _whereStrategy; } }

        public FilterCompositionViewModel(
            ResultRuleStringFormat ruleStringFormat,
            Window hwnd,
            string pickerOptions,
            string xmlStored,
            bool removeContainsOps,
            Dictionary<string, List<AdvPv>> valuesPossibleMap,
           bool donotUseDefaultColumns = false)
        {
            // The strategy is created before FillCondition runs, because FillCondition hands it to
            // each restored item and may switch off RemoveContainsOps on it.
            _whereStrategy = new WhereStragtegy { PickerOptions = pickerOptions, RemoveContainsOps = removeContainsOps, ValuesPossibleMap = valuesPossibleMap, DonotUseDefaultColumns = donotUseDefaultColumns };
            RuleStringFormat = ruleStringFormat;

            this.Hwnd = hwnd;
            // Starts empty so the commands and visibility properties work when there is nothing
            // stored; FillCondition replaces it when stored conditions exist.
            this.ConditionsList = new ObservableCollection<ConditionItem>();

            // A null, empty or whitespace-only string skips restoring and leaves the list empty.
            if (!string.IsNullOrWhiteSpace(xmlStored))
            {
                FillCondition(xmlStored.Trim());
            }
        }

        /// <summary>
        /// Rebuilds ConditionsList from serialized XML, keeping the stored order, which later
        /// decides grouping and links. Each stored item is copied into a new ConditionItem bound to
        /// this view model and the shared strategy, because items produced by the serializer are
        /// not bound to either.
        /// </summary>
        private void FillCondition(string iniString)
        {
            // Text without either the opening tag with attributes or the self-closing empty tag
            // returns at once, leaving the list as it was without calling the serializer.
            if (iniString.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) == -1 && (iniString.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) == -1))
            {
                return;
            }
            ConfitionObjectHolder boh;

            // Carriage returns and line feeds are stripped from the whole string before parsing,
            // so line breaks inside stored values are removed as well.
            using (XmlTextReader reader = new XmlTextReader(new StringReader(iniString.Trim().Replace("\r","").Replace("\n", ""))))
            {
                // With DTDs ignored and no resolver set, DTD declarations are skipped and nothing
                // outside the string is loaded while parsing.
                reader.DtdProcessing = DtdProcessing.Ignore;
                reader.XmlResolver = null;
                boh = Serializer.Deserialize(reader) as ConfitionObjectHolder;
            }
            // A holder with no items, or a null one, leaves the list empty.
            if (boh != null && boh.ConditionItems != null && boh.ConditionItems.Any())
            {

                List<ConditionItem> list = new List<ConditionItem>();
                foreach (ConditionItem s in boh.ConditionItems)
                {
                    list.Add(new ConditionItem(this, _whereStrategy)
                    {
                        Id = s.Id,
                        GroupId = s.GroupId,
                        Field = s.Field,
                        FieldManualValue = s.FieldManualValue,
                        Operator = s.Operator,
                        LinkWithNext = s.LinkWithNext,
                        Value = s.Value
                    });
                    // A stored -contains or -notcontains condition turns RemoveContainsOps off, so
                    // those operators remain on offer even when the caller asked for them to be
                    // removed.
                    if (s.Operator == "-contains" || s.Operator == "-notcontains")
                    {
                        if (_whereStrategy != null)
                        {
                            _whereStrategy.RemoveContainsOps = false;
                        }
                    }
                }
                ConditionsList = new ObservableCollection<ConditionItem>(list); 
            }
        }

        public Window Hwnd { get; set; }
        public ObservableCollection<ConditionItem> ConditionsList { get; set; }
        /// <summary>
        /// Shared by all instances; FillCondition reads with it and GetObjectHolder writes with it,
        /// so both sides use the same type mapping.
        /// </summary>
        public static XmlSerializer Serializer = new XmlSerializer(typeof(ConfitionObjectHolder));


        #region PUBLIC INTERFACES

        /// <summary>
        /// A new command is built on each read and is always enabled. Setting DialogResult requires
        /// that Hwnd was opened with ShowDialog, because WPF accepts a DialogResult only on a modal
        /// window.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Hwnd.DialogResult = false;
                        Hwnd.Close();
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Closes with a true result only while OKCommandEnabled allows it. The edited conditions
        /// stay in ConditionsList for GetObjectHolder.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    OKCommandEnabled
                    );
            }
        }

        /// <summary>
        /// Requires every condition to have a field or a manual field, plus a non-blank value. The
        /// operator is not checked, and an empty list returns true.
        /// </summary>
        private bool OKCommandEnabled()
        {
            foreach (ConditionItem item in ConditionsList)
            {
                if ((string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.FieldManualValue))  ||   string.IsNullOrWhiteSpace(item.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Conditions that lack both field names, or lack an operator, are skipped. A run of
        /// conditions sharing a non-empty GroupId is wrapped in one pair of parentheses, opened at
        /// the run's first item and closed when the next list entry has another GroupId or the list
        /// ends. After each item except the last in the list, -and or -or is appended from its
        /// LinkWithNext.
        /// </summary>
        private string GetResultRuleString()
        {
            StringBuilder sb = new StringBuilder();
            if (RuleStringFormat == ResultRuleStringFormat.RuleSyntax)
            {

                // Example: Name -eq x linked And to Enabled -eq $True renders as {$_.Name -eq "x"
                // -and $_.Enabled -eq $True}; x is quoted, while $True starts with "$" and stays
                // as it is.
                sb.Append("{");

                // brack records whether a group parenthesis is open, and grpId holds the id of
                // that open group.
                bool brack = false;
                Guid grpId = Guid.Empty;
                for (int i = 0; i < ConditionsList.Count; i++)
                {
                    ConditionItem item = ConditionsList[i];
                    if (!string.IsNullOrWhiteSpace(item.Field) || !string.IsNullOrWhiteSpace(item.FieldManualValue))
                    {
                        if (!string.IsNullOrWhiteSpace(item.Operator))
                        {
                            bool lastItem = (i == (ConditionsList.Count - 1));
                            bool hasGrp = (item.GroupId != Guid.Empty);
                            // A parenthesis opens only when none is open. Two adjacent groups
                            // still get separate pairs, because the first one closes on its last
                            // item before the next item opens its own.
                            if (hasGrp && !brack)
                            {
                                brack = true;
                                grpId = item.GroupId;
                                sb.Append("(");
                            }
                            if (!string.IsNullOrWhiteSpace(item.Field))
                            {
                                // Fields that begin with "$", "@(", "(" or "[" are emitted as
                                // written, with no "$_." prefix and no quoting.
                                bool  startsWithDollor= item.Field.Trim().StartsWith("$") || item.Field.Trim().StartsWith("@(") || item.Field.Trim().StartsWith("(") || item.Field.Trim().StartsWith("[");
                                string fld = item.Field;
                                if (!startsWithDollor) {
                                    // Plain names containing a space, "-" or "/" lose any
                                    // surrounding double quotes and are quoted again, so Last Name
                                    // becomes $_."Last Name".
                                    if (fld.IndexOf(' ') != -1 || fld.IndexOf('-') != -1 || fld.IndexOf('/') != -1)
                                    {
                                        fld = fld.Trim().Trim(new char[] { '"' });
                                        fld = "\"" + fld + "\"";
                                    }
                                }
                                sb.Append($"{(startsWithDollor ? "" : "$_.")}{fld}");
                            }
                            else
                            {
                                // The manual field follows the same prefix and quoting rules as
                                // the chosen field.
                                bool startsWithDollor = item.FieldManualValue.Trim().StartsWith("$") || item.FieldManualValue.Trim().StartsWith("@(") || item.FieldManualValue.Trim().StartsWith("(") || item.FieldManualValue.Trim().StartsWith("[");
                                string fld = item.FieldManualValue;
                                if (!startsWithDollor)
                                {
                                    if (fld.IndexOf(' ') != -1 || fld.IndexOf('-') != -1 || fld.IndexOf('/') != -1)
                                    {
                                        fld = fld.Trim().Trim(new char[] { '"' });
                                        fld = "\"" + fld + "\"";
                                    }
                                }
                                sb.Append($"{(startsWithDollor ? "" : "$_.")}{fld}");
                            }
                            sb.Append($" {item.Operator} ");
                            string val = item.Value ?? "";
                            // A value is quoted unless it is blank, already starts or ends with a
                            // double quote, starts with "$" or "@(", or the operator is -ge, -gt,
                            // -lt or -le. So 5 with -gt stays 5, while 5 with -eq becomes "5".
                            if(    !string.IsNullOrWhiteSpace(item.Value)  
                                && !item.Value.StartsWith("\"") 
                                && !item.Value.StartsWith("$")
                                && !item.Value.StartsWith("@(")
                                && !item.Value.EndsWith("\"")
                                && item.Operator != "-ge"
                                && item.Operator != "-gt"
                                && item.Operator != "-lt"
                                && item.Operator != "-le"
                                ) 
                            {
                                val = $"\"{item.Value}\"";
                            }
                                // A blank value is appended unchanged, and a null value appends
                                // nothing.
                                sb.Append(val);
                            var lastItemOfGrp = false;
                            // The group ends here when the next list entry carries another
                            // GroupId; the last entry has no next one, so the check is skipped and
                            // the hasGrp test below closes the group instead.
                            if (!lastItem && brack)
                            {
                                lastItemOfGrp = ConditionsList[i + 1].GroupId != grpId;
                            }
                            if ((hasGrp && lastItem) || lastItemOfGrp)
                            {
                                sb.Append(")");
                                brack = false;
                            }
                            if (!lastItem)
                            {
                                sb.Append($" {((item.LinkWithNext == LinkType.And) ? "-and" : "-or")} ");
                            }
                        }
                    }
                }

                sb.Append("}");
                return sb.ToString();
            }

            // The remaining formats differ from RuleSyntax only in their outer delimiters: braces
            // for FilterSyntaxBrace, single quotes for any other value.
            bool isFilterSyntaxBrace = (RuleStringFormat == ResultRuleStringFormat.FilterSyntaxBrace);

            if (isFilterSyntaxBrace)
            {
                sb.Append("{");
            }
            else
            {
                sb.Append("'");
            }

            {
                bool brack = false;
                Guid grpId = Guid.Empty;
                for (int i = 0; i < ConditionsList.Count; i++)
                {
                    ConditionItem item = ConditionsList[i];
                    if (!string.IsNullOrWhiteSpace(item.Field) || !string.IsNullOrWhiteSpace(item.FieldManualValue))
                    {
                        if (!string.IsNullOrWhiteSpace(item.Operator))
                        {
                            bool lastItem = (i == (ConditionsList.Count - 1));
                            bool hasGrp = (item.GroupId != Guid.Empty);
                            if (hasGrp && !brack)
                            {
                                brack = true;
                                grpId = item.GroupId;
                                sb.Append("(");
                            }

                            // With more than one condition in the list, each condition also gets
                            // its own parentheses inside any group pair. Example in the quote
                            // format: Name -eq x And City -eq y gives '(Name -eq "x") -and (City
                            // -eq "y")'.
                            if (ConditionsList.Count > 1)
                            {
                                sb.Append("(");
                            }
                            if (!string.IsNullOrWhiteSpace(item.Field))
                            {
                                if (QuoteLeftOperand)
                                {
                                    sb.Append($"\"{item.Field}\"");
                                }
                                else
                                {
                                    sb.Append($"{item.Field}");
                                }
                            }
                            else
                            if (QuoteLeftOperand)
                            {
                                sb.Append($"\"{item.FieldManualValue}\"");
                            }
                            else
                            {
                                sb.Append($"{item.FieldManualValue}");
                            }
                            sb.Append($" {item.Operator} ");

                            string val = item.Value ?? "";
                            if (!string.IsNullOrWhiteSpace(item.Value)
                                && !item.Value.StartsWith("\"")
                                && !item.Value.StartsWith("$")
                                && !item.Value.StartsWith("@(")
                                && !item.Value.EndsWith("\"")
                                && item.Operator != "-ge"
                                && item.Operator != "-gt"
                                && item.Operator != "-lt"
                                && item.Operator != "-le"
                                )
                            {
                                val = $"\"{item.Value}\"";
                            }
                            // This runs after the general quoting, so it only sees "$" values that
                            // were left bare there. Example: $user becomes "$user", while $Null
                            // stays as it is.
                            if (isFilterSyntaxBrace && QuoteVariablesExceptList && !QuoteVariablesExceptListTokrens.Contains(val,StringComparer.OrdinalIgnoreCase) && val.StartsWith("$"))
                            {
                                val = $"\"{val}\"";
                            }
                            sb.Append(val);

                            var lastItemOfGrp = false;
                            if (!lastItem && brack)
                            {
                                lastItemOfGrp = ConditionsList[i + 1].GroupId != grpId;
                            }
                            if (ConditionsList.Count > 1)
                            {
                                sb.Append(")");
                            }
                            if ((hasGrp && lastItem) || lastItemOfGrp)
                            {
                                sb.Append(")");
                                brack = false;
                            }

                            if (!lastItem)
                            {
                                sb.Append($" {((item.LinkWithNext == LinkType.And) ? "-and" : "-or")} ");
                            }
                        }
                    }
                }
            }

            if (isFilterSyntaxBrace)
            {
                sb.Append("}");
            }
            else
            {
                sb.Append("'");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders the expression first, then serializes it into PsSetValue together with a copy of
        /// the conditions, so the holder does not share the observable collection.
        /// </summary>
        public string GetObjectHolder()
        {
            string result = GetResultRuleString();
            ConfitionObjectHolder boh = new ConfitionObjectHolder
            {
                PsSetValue = result,
                ConditionItems = new List<ConditionItem>(ConditionsList)
            };
           
            StringBuilder sb = new StringBuilder();
            // The writer omits its own declaration, so a utf-16 declaration is written by hand;
            // utf-16 matches the in-memory string the StringBuilder holds.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            using (XmlWriter writer = XmlWriter.Create(sb, xmlWriterSettings))
            {
                Serializer.Serialize(writer, boh);
            }
            return sb.ToString();
        }

        #endregion
        /// <summary>
        /// Exactly one of this and ShowLinkAddCondition is visible: the button when the list is
        /// empty, the link otherwise.
        /// </summary>
        public Visibility ShowButtonAddCondition
        {
            get => ConditionsList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility ShowLinkAddCondition
        {
            get => ConditionsList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// New conditions take the strategy's first operator and first possible value as operator
        /// and field, or empty strings when those lists are empty or the value is null. The empty
        /// Value keeps OK disabled until the user fills it in.
        /// </summary>
        public ICommand AddCondition
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var posProp = _whereStrategy.GetOperators();
                        var pv0 = posProp.Count > 0 ? (posProp[0].Value ?? "") : "";
                        var possibleValues = _whereStrategy.GetPossibleValues();
                        var pv1 = possibleValues.Count > 0 ? (possibleValues[0].Value ?? "") : "";
                        ConditionsList.Add(new ConditionItem(this, _whereStrategy) { Field = pv1, Operator = pv0, LinkWithNext = LinkType.And, Value = "" });
                        UpdateUI();
                        Notify("");
                    },
                    () => true);
            }
        }


        /// <summary>
        /// The manage toggle appears only with two or more conditions; ShowGroupCommand
        /// additionally needs the toggle to be checked.
        /// </summary>
        public Visibility ShowMangeButtonGroup
        {
            get => ConditionsList.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility ShowGroupCommand
        {
            get => (ConditionsList.Count > 1  && IsManageButtonChecked)? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Asks every item to raise a change for all its properties, so item bindings re-read after
        /// the list or the manage mode changes.
        /// </summary>
        public void UpdateUI()
        {
            foreach (ConditionItem item in ConditionsList)
            {
                item.Notify("");
            }
        }
        bool _isManageButtonChecked = false;
        /// <summary>
        /// The setter has no equality check, so every assignment refreshes all items and this view
        /// model.
        /// </summary>
        public bool IsManageButtonChecked
        {
            get
            {
                return _isManageButtonChecked;
            }
            set
            {
                _isManageButtonChecked = value;
                UpdateUI();
                Notify("");
            }
        }

        /// <summary>
        /// One command performs both actions, chosen by a fresh GroupUngroupStatus call. Grouping
        /// gives the checked items a new Guid; ungrouping clears the whole group of the checked
        /// items, unchecked members included. The two cases cannot both hold, because grouping
        /// needs an empty group id and ungrouping needs a non-empty one.
        /// </summary>
        public ICommand GroupCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        bool groupEnabled, ungroupEnabled;
                        Guid? retGuid;
                        GroupUngroupStatus(out groupEnabled, out ungroupEnabled, out retGuid);
                        if (groupEnabled)
                        {
                            Guid newGroupId = Guid.NewGuid();
                            foreach (ConditionItem item in ConditionsList)
                            {
                                if (item.IsChecked)
                                {
                                    item.GroupId = newGroupId;
                                    item.IsChecked = false;
                                }
                            }
                        }
                        if (ungroupEnabled)
                        {
                            foreach (ConditionItem item in ConditionsList)
                            {
                                if (item.GroupId == retGuid)
                                {
                                    item.GroupId = Guid.Empty;
                                    item.IsChecked = false;
                                }
                            }
                        }
                        Notify("");
                        UpdateUI();
                    },
                    GroupUngroupEnabled);
            }
        }

        private bool GroupUngroupEnabled()
        {
            bool groupEnabled, ungroupEnabled;
            Guid? retGuid;
            GroupUngroupStatus(out groupEnabled, out ungroupEnabled, out retGuid);
            if (groupEnabled || ungroupEnabled)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Shows "Ungroup" only when the checked items all sit in one existing group; in every
        /// other case, including when neither action is possible, it shows "Group".
        /// </summary>
        public string ButtonGroupName
        {
            get
            {
                bool groupEnabled, ungroupEnabled;
                Guid? retGuid;
                GroupUngroupStatus(out groupEnabled, out ungroupEnabled, out retGuid);
                if (groupEnabled)
                {
                    return "Group";
                }
                if (ungroupEnabled)
                {
                    return "Ungroup";
                }
                return "Group";
               
            }
        }
        /// <summary>
        /// Walks the list once. grpId takes the GroupId of the first checked item, and okStatus
        /// turns false if a later checked item has another one. checkedBefore is set at the first
        /// unchecked item that follows a checked one, and a checked item after that gap sets
        /// unCheckedAfterChecked. Example: checks at positions 0 and 1 allow grouping, while checks
        /// at 0 and 2 with 1 unchecked do not.
        /// </summary>
        private void GroupUngroupStatus(out bool groupEnabled, out bool ungroupEnabled, out Guid? groupRetId)
        {
            groupRetId = null;
            groupEnabled = false;
            ungroupEnabled = false;
         
            bool okStatus = true;
            bool checkedBefore = false;
            bool unCheckedAfterChecked = false;

            int numberCheckedItems = 0;
            Guid? grpId = null;
            foreach (ConditionItem item in ConditionsList)
            {
                if (item.IsChecked)
                {
                    if (checkedBefore)
                    {
                        unCheckedAfterChecked = true;
                    }
                    numberCheckedItems++;
                    if (!grpId.HasValue)
                    {
                        grpId = item.GroupId;
                    }
                    else
                    {
                        if (grpId.Value != item.GroupId)
                        {
                            okStatus = false;
                        }
                    }
                }
                else
                {
                    if (grpId.HasValue && (!checkedBefore))
                    {
                        checkedBefore = true;
                    }
                }
            }
            // Grouping needs at least two checked, still ungrouped, contiguous items. The count
            // test must come before grpId.Value, because grpId is null when nothing is checked and
            // reading Value would throw.
            if ( (okStatus) && (numberCheckedItems > 1) && (grpId.Value == Guid.Empty) && (!unCheckedAfterChecked) )
            {
                groupEnabled = true;
            }
            // Ungrouping needs at least one checked item, with every checked item in the same
            // non-empty group; contiguity is not required.
            if ((okStatus) && (numberCheckedItems > 0) && (grpId.Value != Guid.Empty))
            {
                ungroupEnabled = true;
            }
            // Null when nothing is checked, and otherwise the group id of the first checked item.
            groupRetId = grpId;
        }
    }
}
