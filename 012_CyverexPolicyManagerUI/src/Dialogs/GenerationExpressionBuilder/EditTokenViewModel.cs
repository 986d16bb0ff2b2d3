/*
 * Backs the dialog that edits one generation token of the expression builder. The view model holds
 * the GenerationToken it was given and every bound property writes straight into that object, so
 * edits reach the caller's token at once and Cancel reverts nothing. The list of property choices
 * starts as a copy of the parent's AvaliableProperties. AddProperty grows both that list and the
 * parent's. Two picker commands fill the token's condition property lists. Derived flags and
 * visibilities decide which controls are active, and OKCommandEnabled checks the combined settings
 * before OK can close the window.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManagerUI.Properties;
using Ionic.Zip;
using System.Text.RegularExpressions;

namespace Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder
{
    class EditTokenViewModel : VMBase
    {
        /// <summary>
        /// Shared with the expression builder: AddProperty appends to its AvaliableProperties, and
        /// both picker commands read that list and use its Hwnd as the owner window.
        /// </summary>
        ExpressionBuilderViewModel _parentVm;
        /// <summary>
        /// Offered as the choices for Property, with Name and Value both set to the same property
        /// string; after the constructor only AddProperty adds to it.
        /// </summary>
        ObservableCollection<AdvPv> _fieldsList;

        /// <summary>
        /// Must be the dialog window before OK, Cancel or AddProperty run, since they set its
        /// DialogResult, close it, or use it as owner.
        /// </summary>
        public Window Hwnd { get; set; }
        public string Caption { get { return "Edit Token"; } }

        /// <summary>
        /// Edited in place: GenerationToken is a class here (its members are assigned through this
        /// property), so the caller sees every change even when the dialog is cancelled.
        /// </summary>
        public GenerationToken Token { get; set; }

        public ObservableCollection<AdvPv> FieldsList { get { return _fieldsList; } }

        public EditTokenViewModel(ExpressionBuilderViewModel parentVm, GenerationToken initToken)
        {
            _parentVm = parentVm;
            Token = initToken;
            _fieldsList = new ObservableCollection<AdvPv>();
            foreach (var prop in parentVm.AvaliableProperties)
            {
                _fieldsList.Add(new AdvPv() { Value = prop, Name = prop });
            }
        }

        public string Text
        {
            get
            {
                return Token.Text;
            }
            set
            {
                Token.Text = value;
                Notify(() => Text);
            }
        }

        public int CharsNumber
        {
            get
            {
                return Token.CharsNumber;
            }
            set
            {
                Token.CharsNumber = value;
                Notify(() => CharsNumber);
            }
        }
        public string Property
        {
            get
            {
                return Token.Property;
            }
            set
            {
                Token.Property = value;
                Notify(() => Property);
            }
        }

        public string TailText
        {
            get
            {
                return Token.TailText;
            }
            set
            {
                Token.TailText = value;
                Notify(() => TailText);
            }
        }

        public CaseConversion CaseConversion
        {
            get
            {
                return Token.CaseOperation;
            }
            set
            {
                Token.CaseOperation = value;
                Notify(() => CaseConversion);
            }
        }

        public TokenOperation Operation
        {
            get
            {
                return Token.Operation;
            }
            set
            {
                Token.Operation = value;
                Notify(() => Operation);
            }
        }

        /// <summary>
        /// Changing the type swaps which controls are shown, because all four visibility properties
        /// below are computed from Type.
        /// </summary>
        public TokenType Type
        {
            get
            {
                return Token.Type;
            }
            set
            {
                Token.Type = value;
                Notify(() => Type);
                // The empty name announces a change to every property, so the bindings re-read
                // PropertiesControlVisibility, TextControlVisibility, RandomControlVisibility and
                // OperationVisibility.
                Notify("");
            }
        }

        public bool AppendText
        {
            get
            {
                return Token.AppendText;
            }
            set
            {
                Token.AppendText = value;
                Notify(() => AppendText);
            }
        }

        /// <summary>
        /// The setter also raises the two enabled flags derived from Condition; without that, the
        /// property picker and the value box would stay in their old enabled state.
        /// </summary>
        public TokenCondition Condition
        {
            get
            {
                return Token.Condition;
            }
            set
            {
                Token.Condition = value;
                Notify(() => Condition);
                Notify(() => IsConditionPropertiesEnabled);
                Notify(() => IsConditionPropertiesEqualsValueEnabled);
            }
        }

        public TokenCondition AppendTextCondition
        {
            get
            {
                return Token.AppendTextCondition;
            }
            set
            {
                Token.AppendTextCondition = value;
                Notify(() => AppendTextCondition);
                Notify(() => IsAppendConditionPropertiesEnabled);
                Notify(() => IsAppendConditionPropertiesEqualsValueEnabled);
            }
        }

        /// <summary>
        /// Joins the selected condition properties with a bare comma, e.g. ["City","Dept"] gives
        /// "City,Dept"; a null list gives an empty string. It has no setter, so it only refreshes
        /// through the Notify("") in the picker command.
        /// </summary>
        public string PropertiesDisplayList
        {
            get
            {
                if (Token.PropertiesConditionList != null)
                    return string.Join(",", Token.PropertiesConditionList);
                return string.Empty;
            }
        }

        public string AppendPropertiesDisplayList
        {
            get
            {
                if (Token.AppendPropertiesConditionList != null)
                    return string.Join(",", Token.AppendPropertiesConditionList);
                return string.Empty;
            }
        }

        public bool IsConditionPropertiesEnabled
        {
            get
            {
                return Condition != TokenCondition.None;
            }
        }
        public bool IsConditionPropertiesEqualsValueEnabled
        {
            get
            {
                return Condition == TokenCondition.PropertyEqualsValue || Condition == TokenCondition.PropertyNotEqualsValue;
            }
        }

        /// <summary>
        /// Unlike the main condition flags, the append-condition flags also require AppendText, so
        /// the append-condition controls stay disabled while no tail text is appended.
        /// </summary>
        public bool IsAppendConditionPropertiesEnabled
        {
            get
            {
                return AppendTextCondition != TokenCondition.None && AppendText;
            }
        }
        public bool IsAppendConditionPropertiesEqualsValueEnabled
        {
            get
            {
                return (AppendTextCondition == TokenCondition.PropertyEqualsValue || AppendTextCondition == TokenCondition.PropertyNotEqualsValue) && AppendText;
            }
        }

        public string PropertyPossibleValues
        {
            get
            {
                return Token.PropertyPossibleValues;
            }
            set
            {
                Token.PropertyPossibleValues = value;
                Notify(() => PropertyPossibleValues);
            }
        }

        public string AppendPropertyPossibleValues
        {
            get
            {
                return Token.AppendPropertyPossibleValues;
            }
            set
            {
                Token.AppendPropertyPossibleValues = value;
                Notify(() => AppendPropertyPossibleValues);
            }
        }

        /// <summary>
        /// Lets the user type a custom property name, cleans it, adds it to both choice lists when
        /// it is new, and selects it as this token's Property.
        /// </summary>
        public ICommand AddProperty
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var dlg = new View.AddAttrPolicyPropertyDlg();
                        dlg.Owner = Hwnd;

                        var vm = new View.EnterNewLabelDlgViewModel(dlg);
                        vm.NewLabelName = string.Empty;
                        vm.Title = "Set custom property";
                        vm.LeadTitle = "Enter a property name or custom generation token:";
                        vm.Url = "https://support.vendor.example/hc/en-us/articles/360043017952";
                        dlg.DataContext = vm;

                        // Cancelling the dialog or entering only whitespace leaves everything
                        // unchanged.
                        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(vm.NewLabelName))
                            return;

                        // Spaces are removed first, then every character outside ASCII letters,
                        // digits and underscore; e.g. "Last Name-2!" becomes "LastName2", and
                        // input such as "!!" ends up empty and is dropped by the next check.
                        var newProp = vm.NewLabelName.Replace(" ", "");
                        var regex = new Regex("[^a-zA-Z0-9_]");
                        newProp = regex.Replace(newProp, "");
                        if (string.IsNullOrWhiteSpace(newProp))
                            return;

                        // The duplicate test ignores case, so "lastname" is not added beside an
                        // existing "LastName", although Property is still set to the lowercase
                        // text as entered.
                        if (_fieldsList.ToList().Find(x => string.Compare(x.Name, newProp, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            _fieldsList.Add(new AdvPv() { Value = newProp, Name = newProp });
                        }
                        // The parent's list is checked with its own Contains, separately from the
                        // case-insensitive check above, so the two lists are kept up to date
                        // independently.
                        if (!_parentVm.AvaliableProperties.Contains(newProp))
                        {
                            _parentVm.AvaliableProperties.Add(newProp);
                        }

                        Property = newProp;
                        return;
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Opens a multi-select property picker over the parent's available properties and stores
        /// the chosen names in Token.PropertiesConditionList; it can only run while a condition
        /// other than None is chosen.
        /// </summary>
        public ICommand SelectConditionPropertiesCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var dlg = new View.PropertyPickerDlg();
                        dlg.Owner = _parentVm.Hwnd;

                        // Loading the names into a HashSet drops any duplicates before they reach
                        // the picker.
                        HashSet<string> fieldsHashSet = new HashSet<string>();
                        foreach (var prop in _parentVm.AvaliableProperties)
                        {
                            fieldsHashSet.Add(prop);
                        }

                        var vm = new View.PropertyPickerViewModel(fieldsHashSet, Token.PropertiesConditionList);
                        vm.SingleSelectMode = false;
                        vm.Caption = "Select one or more properties";
                        dlg.DataContext = vm;

                        vm.Hwnd = dlg;
                        if (dlg.ShowDialog() == true)
                        {
                            // A blank result empties the existing list in place; otherwise the
                            // comma-separated result replaces it, e.g. "City,Dept" becomes a new
                            // list of "City" and "Dept".
                            if (string.IsNullOrWhiteSpace(vm.ResultString))
                                Token.PropertiesConditionList.Clear();
                            else
                                Token.PropertiesConditionList = new List<string>(vm.ResultString.Split(new char[] { ',' }));

                            // Refreshes all bindings, which includes PropertiesDisplayList and the
                            // OK command's enabled check that depends on the list count.
                            Notify("");
                        }
                        return;
                    },
                    () => IsConditionPropertiesEnabled);
            }
        }
        /// <summary>
        /// Same flow as SelectConditionPropertiesCommand, but it targets
        /// AppendPropertiesConditionList and can only run while IsAppendConditionPropertiesEnabled
        /// is true.
        /// </summary>
        public ICommand SelectAppendConditionPropertiesCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var dlg = new View.PropertyPickerDlg();
                        dlg.Owner = _parentVm.Hwnd;

                        HashSet<string> fieldsHashSet = new HashSet<string>();
                        foreach (var prop in _parentVm.AvaliableProperties)
                        {
                            fieldsHashSet.Add(prop);
                        }

                        var vm = new View.PropertyPickerViewModel(fieldsHashSet, Token.AppendPropertiesConditionList);
                        vm.SingleSelectMode = false;
                        vm.Caption = "Select one or more properties";
                        dlg.DataContext = vm;

                        vm.Hwnd = dlg;
                        if (dlg.ShowDialog() == true)
                        {
                            if (string.IsNullOrWhiteSpace(vm.ResultString))
                                Token.AppendPropertiesConditionList.Clear();
                            else
                                Token.AppendPropertiesConditionList = new List<string>(vm.ResultString.Split(new char[] { ',' }));

                            Notify("");
                        }
                        return;
                    },
                    () => IsAppendConditionPropertiesEnabled);
            }
        }

        public ExcludeChars ExcludeCharAction
        {
            get
            {
                return Token.ExcludeCharAction;
            }
            set
            {
                Token.ExcludeCharAction = value;
                Notify(() => ExcludeCharAction);
            }
        }

        public string ExcludeCharsString
        {
            get
            {
                return Token.ExcludeCharsString;
            }
            set
            {
                Token.ExcludeCharsString = value;
                Notify(() => ExcludeCharsString);
            }
        }
        public string ExcludeAdditionalString
        {
            get
            {
                return Token.ExcludeAdditionalString;
            }
            set
            {
                Token.ExcludeAdditionalString = value;
                Notify(() => ExcludeAdditionalString);
            }
        }
        public bool ExcludeAdditional
        {
            get
            {
                return Token.ExcludeAdditional;
            }
            set
            {
                Token.ExcludeAdditional = value;
                Notify(() => ExcludeAdditional);
            }
        }

        /// <summary>
        /// PropertiesControlVisibility and OperationVisibility use the same rule, so the property
        /// picker and the Left/Right operation controls show and hide together, only for Property
        /// tokens.
        /// </summary>
        public Visibility PropertiesControlVisibility
        {
            get
            {
                if (Type != TokenType.Property)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public Visibility TextControlVisibility
        {
            get
            {
                if (Type != TokenType.Text)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public Visibility RandomControlVisibility
        {
            get
            {
                if (Type != TokenType.Random)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility OperationVisibility
        {
            get
            {
                if (Type != TokenType.Property)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Closes the dialog with a true DialogResult; it is enabled only while OKCommandEnabled
        /// passes.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        this.Hwnd.DialogResult = true;
                        this.Hwnd.Close();
                    },
                    OKCommandEnabled);
            }
        }

        /// <summary>
        /// Each rule below rejects one incomplete setup, and OK stays enabled only when all of them
        /// pass. A Property token needs a non-blank Property. A Text token needs non-empty Text; a
        /// single space counts here, unlike the Property check.
        /// </summary>
        private bool OKCommandEnabled()
        {
            if (Type == TokenType.Property && string.IsNullOrWhiteSpace(Property))
                return false;

            if (Type == TokenType.Text && string.IsNullOrEmpty(Text))
                return false;

            // Exclude settings: choosing ExistingCharacters needs a character set, and
            // RandomCharacter with ExcludeAdditional ticked needs the extra string.
            if (ExcludeCharAction == ExcludeChars.ExistingCharacters && string.IsNullOrEmpty(ExcludeCharsString))
                return false;

            if (ExcludeCharAction == ExcludeChars.RandomCharacter && ExcludeAdditional && string.IsNullOrEmpty(ExcludeAdditionalString))
                return false;

            // Any active condition needs at least one picked property, e.g. PropertyEqualsValue
            // with an empty list keeps OK disabled.
            if (Condition != TokenCondition.None && Token.PropertiesConditionList.Count == 0)
                return false;

            // Appending needs tail text, and an active append condition also needs its own
            // property list to be non-empty.
            if (AppendText && string.IsNullOrEmpty(TailText))
                return false;

            if (AppendText && AppendTextCondition != TokenCondition.None && Token.AppendPropertiesConditionList.Count == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Closes with a false DialogResult; values already written into Token stay as they are.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () => {
                        this.Hwnd.DialogResult = false;
                        this.Hwnd.Close();
                    },
                    () => true);
            }
        }

    }
}
