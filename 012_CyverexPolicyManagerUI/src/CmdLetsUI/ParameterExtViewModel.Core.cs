using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels;
using Cyverex.PolicyManagerUI.Controls.PolicyManager.ViewModels;
using Cyverex.PolicyManagerUI.Dialogs.CsvEditor;
using Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder;
using Cyverex.PolicyManagerUI.Dialogs.PropertyPicker;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A parameter of a command (or a field of a rule's or an extension's form) as the parameter form shows it:
    /// its definition, its label, texts and group, how its value is picked, and its value. A parameter whose
    /// value is edited by a control of its own (a check tree, licence options, prices, quotas, notifications,
    /// managed domains, password policy, admin consent, service principal) holds that control's view model:
    /// setting Value hands the value to it, and the view model's result becomes Value.
    /// </summary>
    public partial class ParameterExtViewModel : INotifyPropertyChanged
    {
        private static readonly object _heavyLock = new object();
        private static readonly Dictionary<string, string> _heavyParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private object _value;
        private string _comboManualValue;
        private bool _isBusy;
        private bool _pushingValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public event PickerValueChanged PickerValueChangedEvent;

        public void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <param name="parameter">The parameter's definition.</param>
        /// <param name="parameterSetName">The parameter set it was taken from (empty for form fields).</param>
        /// <param name="poParam">How the extension shows it: label, picker, default, texts, group.</param>
        /// <param name="newCommand">The command is being added, not edited.</param>
        public ParameterExtViewModel(MyCommandParameterInfo parameter, string parameterSetName, PoShParameter poParam, bool newCommand)
        {
            Parameter = parameter;
            ParameterSetName = parameterSetName ?? string.Empty;
            poParam = poParam ?? new PoShParameter { Name = parameter.Name };
            Name = parameter.Name ?? poParam.Name;
            Label = string.IsNullOrWhiteSpace(poParam.Label) ? Name : poParam.Label;
            ValuePicker = poParam.ValuePicker;
            ValuePickerOption = poParam.ValuePickerOptions;
            AltValuePicker = poParam.AltValuePicker;
            AltValuePickerOptions = poParam.AltValuePickerOptions;
            PossibleValues = parameter.PossibleValues ?? poParam.PossibleValues;
            ExtendedPossibleValues = parameter.ExtendedPossibleValues ?? poParam.ExtendedPossibleValues;
            SelectAnyPV = parameter.SelectAnyPV || poParam.SelectAnyPV;
            TopInfoText = poParam.TopLabel;
            BottomInfoText = poParam.BottomLabel;
            GroupName = poParam.GroupName;
            ParentGroupName = poParam.ParentGroupName;
            IsGroupExpanded = poParam.IsGroupExpanded;
            ToolTip = poParam.ToolTip;
            IsHidden = poParam.Hidden;
            IsDisabled = poParam.Disabled;
            if (newCommand && !string.IsNullOrWhiteSpace(poParam.Default))
            {
                InitValue = poParam.Default;
            }
        }

        public MyCommandParameterInfo Parameter { get; private set; }

        public string ParameterSetName { get; private set; }

        public string Name { get; set; }

        public string Label { get; set; }

        public string ToolTip { get; set; }

        public bool IsHidden { get; set; }

        public bool IsDisabled { get; set; }

        public bool IsMandatory
        {
            get { return Parameter != null && Parameter.IsMandatory; }
        }

        /// <summary>The parameter belongs to the parameters that every parameter set shares.</summary>
        public bool IsInSharedParameterSet
        {
            get { return CommandExtViewModel.IsSharedParameterSetName(ParameterSetName); }
        }

        public Window Hwnd { get; set; }

        /// <summary>The control that edits the value.</summary>
        public Control RelatedControl { get; set; }

        /// <summary>The combo box the value is chosen in, when it is chosen from possible values.</summary>
        public Control SourceSontrol { get; set; }

        public string ValuePicker { get; set; }

        public string ValuePickerOption { get; set; }

        public string AltValuePicker { get; set; }

        public string AltValuePickerOptions { get; set; }

        public List<string> PossibleValues { get; set; }

        public List<AdvPv> ExtendedPossibleValues { get; set; }

        public bool SelectAnyPV { get; set; }

        /// <summary>Values are taken as they are, without PowerShell quoting.</summary>
        public bool DisableQuote { get; set; }

        public string TopInfoText { get; set; }

        public string BottomInfoText { get; set; }

        public string GroupName { get; set; }

        public string ParentGroupName { get; set; }

        public bool IsGroupExpanded { get; set; }

        /// <summary>The rule whose form holds the parameter.</summary>
        public RetentionPolicy RefRule { get; set; }

        /// <summary>The admin unit whose settings hold the parameter.</summary>
        public WQAdminUnit RefAU { get; set; }

        /// <summary>The extension whose settings hold the parameter.</summary>
        public ExtSettingsItem RefExtSettings { get; set; }

        /// <summary>The command whose parameter it is.</summary>
        public CmdLetCommand RefCommand { get; set; }

        private CommunicationMgr CommunicationManager
        {
            get { return RootNode.GetRootNode()?.CommunicationManager ?? CommunicationMgr.GetCommunicationManager(); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnNotifyPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>The stored value the form starts with.</summary>
        public string InitValue { get; set; }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                PushValue(value as string);
                OnNotifyPropertyChanged(nameof(Value));
                OnNotifyPropertyChanged(nameof(HasValue));
                OnNotifyPropertyChanged(nameof(AlternativeValue));
                OnNotifyPropertyChanged(nameof(ShowMainControl));
                OnNotifyPropertyChanged(nameof(ShowAlternativeControl));
                OnNotifyPropertyChanged(nameof(ShowClearControl));
                OnNotifyPropertyChanged(nameof(ValuePickerEditCommandName));
            }
        }

        #region what the value's controls bind

        /// <summary>The label before the value's control.</summary>
        public string NameTextLabel
        {
            get { return Label; }
        }

        /// <summary>The text of a switch parameter's check box.</summary>
        public string NameCheckLabel
        {
            get { return Label; }
        }

        /// <summary>
        /// What the text box's place shows when the value is a stored object rather than text: a credential's user
        /// name ("&lt;Credentials U=… P=…/&gt;"), a picked object's or rule's display name (a GroupObjectHolder); else null.
        /// </summary>
        public string AlternativeValue
        {
            get
            {
                string value = Value as string;
                if (string.IsNullOrWhiteSpace(value) || !value.TrimStart().StartsWith("<", StringComparison.Ordinal))
                    return null;
                try
                {
                    if (TryReadCredentials(value, out string userName, out _))
                        return userName;
                    if (GroupObjectHolder.TryDeserializeFromXml(value, out GroupObjectHolder holder) && holder != null)
                        return string.IsNullOrWhiteSpace(holder.DisplayName) ? holder.Id : holder.DisplayName;
                }
                catch (Exception ex)
                {
                    PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                }
                return null;
            }
        }

        /// <summary>The user name and the stored (encrypted) password of a value in the stored credential form.</summary>
        private static bool TryReadCredentials(string value, out string userName, out string storedPassword)
        {
            userName = null;
            storedPassword = null;
            if (value == null || !value.StartsWith(CredentialsXmlDeclaration + "<Credentials", StringComparison.Ordinal) || !value.EndsWith("/>", StringComparison.Ordinal))
                return false;
            using (XmlReader reader = XmlReader.Create(new StringReader(value)))
            {
                reader.ReadToFollowing("Credentials");
                userName = reader.GetAttribute("U");
                storedPassword = reader.GetAttribute("P");
            }
            return true;
        }

        private const string CredentialsXmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";

        /// <summary>The password box shows this in place of a stored password; getting it back keeps the stored one.</summary>
        private const string PasswordPlaceholder = "********";

        /// <summary>
        /// Asks for a user name and password (a PSCredential parameter's picker). The value becomes the stored credential
        /// form: the user name and the password encrypted for the service (marked "toencode"), or the stored password
        /// when its placeholder comes back unchanged. A blank user name clears the value.
        /// </summary>
        private void SpecifyCredentialsPicker()
        {
            string storedPassword = null;
            string userName = null;
            try
            {
                TryReadCredentials(Value as string, out userName, out storedPassword);
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "[SpecifyCredentialsPicker failed]");
            }
            var dlg = new SpecifyCredentials { Owner = Hwnd };
            var vm = new SpecifyCredentialsViewModel
            {
                Hwnd = dlg,
                UserName = userName,
                UserPassword = storedPassword != null ? PasswordPlaceholder : string.Empty
            };
            dlg.DataContext = vm;
            if (dlg.ShowDialog() != true)
                return;
            if (string.IsNullOrWhiteSpace(vm.UserName))
            {
                Value = string.Empty;
                return;
            }
            var xml = new XmlDocument();
            var credentials = (XmlElement)xml.AppendChild(xml.CreateElement("Credentials"));
            credentials.SetAttribute("U", vm.UserName);
            string password = vm.UserPassword ?? string.Empty;
            if (password == PasswordPlaceholder && storedPassword != null)
            {
                credentials.SetAttribute("P", storedPassword);
            }
            else
            {
                credentials.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                credentials.SetAttribute("P", DiffieHellman.EcDiffieHellman(password));
            }
            Value = CredentialsXmlDeclaration + xml.OuterXml;
        }

        /// <summary>Edits the value (a script) in the multi-line editor, highlighted as the picker options name it ("PowerShell").</summary>
        private void EditorPicker(string syntax)
        {
            var editor = new MultiLineEditor(syntax ?? string.Empty) { Owner = Hwnd };
            var vm = new VMMultiLine { Hwnd = editor, TextDoc = Value as string ?? string.Empty, InitialDoc = Value as string ?? string.Empty };
            editor.DataContext = vm;
            if (editor.ShowDialog() == true)
            {
                Value = vm.TextDoc;
            }
        }

        /// <summary>
        /// Builds a generation expression over the properties the picker options list. The picker names
        /// "GenerationRuleExpressionBuilder,tag,property name[,PowerShell parameter to append]"; the value becomes the
        /// expression's XML with the tag (empty when the expression is dropped).
        /// </summary>
        private void GenerationExpressionPicker(string valuePicker, string valuePickerOption)
        {
            string[] parts = valuePicker.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            string tag = parts.Length >= 2 ? parts[1].Trim() : string.Empty;
            string propertyName = parts.Length >= 3 ? parts[2].Trim() : string.Empty;
            string appendParameter = parts.Length >= 4 ? parts[3].Trim() : string.Empty;
            string currentValue = Value as string ?? string.Empty;
            string possibleValues = string.Empty;
            Guid ruleId = RefRule?.ID ?? Guid.Empty;
            Task.Factory.StartNew(() =>
            {
                if (PropertyPickerHelper.IsAdvancedPropListString(valuePickerOption))
                {
                    possibleValues = string.Join(",", CommunicationManager.GetPropertiesList(ruleId, valuePickerOption, string.Empty)
                        .Where(p => !string.IsNullOrWhiteSpace(p)).OrderBy(p => p));
                }
            }).ContinueWith(x =>
            {
                var dlg = new ExpressionBuilderDlg { Owner = Hwnd };
                var vm = new ExpressionBuilderViewModel(dlg, currentValue, possibleValues, propertyName, appendParameter);
                dlg.DataContext = vm;
                if (dlg.ShowDialog() == true)
                {
                    Value = vm.GetExpressionHolder(tag);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>The caption of the button beside a CSV file picker: the file is edited, or a new one is made.</summary>
        public string ValuePickerEditCommandName
        {
            get { return HasValue ? "Edit" : "New"; }
        }

        /// <summary>
        /// Opens the CSV file the value names in the console's CSV editor; with no value, a new CSV file, which becomes the
        /// value once the editor has saved it.
        /// </summary>
        public ICommand ValuePickerEditCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    string file = RemoveQuotes(Value as string ?? ComboManualValue, DisableQuote);
                    bool newFile = string.IsNullOrWhiteSpace(file);
                    var model = new ViewCsvModel(RootNode.GetRootNode().ParentVM, newFile ? ViewCsvWorkingMode.CreateNewFile : ViewCsvWorkingMode.EditExistingFile, file, null);
                    var dlg = new ViewCsvDlg { DataContext = model, Owner = Hwnd };
                    model.Hwnd = dlg;
                    dlg.ShowDialog();
                    if (newFile && File.Exists(model.File))
                    {
                        Value = AddQuotes(model.File, DisableQuote);
                    }
                }, () => true);
            }
        }

        /// <summary>The text box shows while the value is plain text.</summary>
        public Visibility ShowMainControl
        {
            get { return AlternativeValue == null ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>The text of AlternativeValue shows in the text box's place while the value is a stored object.</summary>
        public Visibility ShowAlternativeControl
        {
            get { return AlternativeValue == null ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>The clear button shows while there is a value to clear.</summary>
        public Visibility ShowClearControl
        {
            get { return HasValue ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ICommand ValuePickerClearCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    ComboManualValue = null;
                    Value = null;
                }, () => true);
            }
        }

        /// <summary>Opens the parameter's second picker (AltValuePicker with its options) for its value.</summary>
        public ICommand ValueAltPickerCommand
        {
            get
            {
                return new RCommand(() => PickerCommand(AltValuePicker, AltValuePickerOptions), () => true);
            }
        }

        /// <summary>
        /// A button parameter's click: the button's action (its picker options, also its caption) goes to the settings or
        /// command the parameter belongs to, as a picker's value does (e.g. "RegisterApp").
        /// </summary>
        public ICommand CustomButtonCommand
        {
            get
            {
                return new RCommand(() => NotifyPickerListeners(ValuePickerOption), () => true);
            }
        }

        #endregion

        public bool HasValue
        {
            get
            {
                if (_value is bool b)
                    return b;
                return _value != null && !string.IsNullOrWhiteSpace(_value.ToString())
                    || !string.IsNullOrWhiteSpace(_comboManualValue);
            }
        }

        /// <summary>Tells the parameter set (and through it the form) that a picker chose a value.</summary>
        private void NotifyPickerListeners(string value)
        {
            PickerValueChangedEvent?.Invoke(this, new PickerValueInformArgs { ParamName = Name, ParamValue = value });
        }

        /// <summary>
        /// The values of the other parameters of the command being edited (the command selected in the command
        /// editor this parameter's window belongs to), as a picker's context.
        /// </summary>
        private List<ExtSetVal> GetPsCmdParameters()
        {
            var command = ((Hwnd as AddEditExtCommand)?.DataContext as AddEditExtCmdLetViewModel)?.SelectedCommand;
            var parameters = new List<ParameterExtViewModel>();
            if (command?.SelectedParameterSet?.Parameters != null)
                parameters.AddRange(command.SelectedParameterSet.Parameters);
            if (command?.CommonParameters?.Parameters != null)
                parameters.AddRange(command.CommonParameters.Parameters);
            return parameters.Where(p => p != this && p.HasValue)
                .Select(p => new ExtSetVal { Id = p.Name, Val = p.Value?.ToString() ?? p.ComboManualValue })
                .ToList();
        }

        /// <summary>A value typed into the combo box instead of chosen from it.</summary>
        public string ComboManualValue
        {
            get { return _comboManualValue; }
            set
            {
                _comboManualValue = value;
                OnNotifyPropertyChanged(nameof(ComboManualValue));
                OnNotifyPropertyChanged(nameof(HasValue));
                OnNotifyPropertyChanged(nameof(ShowClearControl));
            }
        }

        /// <summary>Shows the text in the value's combo box.</summary>
        public void UpdateComboText(string text)
        {
            if (SourceSontrol is ComboBox combo)
            {
                combo.Text = text;
            }
        }

        #region value controls' view models

        public CheckTreeXMLConfigVM CheckTreeXMLConfigViewModel { get; private set; }

        public LicenseOptionViewModel LicenseOptionViewModel { get; private set; }

        public LicensePriceVM LicensePriceViewModel { get; private set; }

        public WorkItemNotificationVM WorkItemNotificationViewModel { get; private set; }

        public LicenseQotaVM LicenseQuotaViewModel { get; private set; }

        public ManagedDomainsVM ManagedDomainsViewModel { get; private set; }

        public PasswordPolicyControlVM PasswordPolicyControl { get; private set; }

        public AdminConsentControlViewModel AdminConsentControlViewModel { get; private set; }

        public ServicePrincipalViewModel ServicePrincipalViewModel { get; private set; }

        public ServicePrincipalConfiguredViewModel ServicePrincipalConfiguredViewModel { get; private set; }

        public ServicePrincipalAppStatusViewModel ServicePrincipalAppStatusViewModel { get; private set; }

        public LicenseFilterViewModel LicenseFilterViewModel { get; private set; }

        public LicenseFilterSimpleViewModel LicenseFilterSimpleViewModel { get; private set; }

        public VAUFilterViewModel VAUFilterViewModel { get; private set; }

        public LicenseActionViewModel LicenseActionViewModel { get; private set; }

        public ForestMappingViewModel ForestMappingViewModel { get; private set; }

        /// <summary>The control's items: the heavy parameter the picker options name.</summary>
        private string ControlConfiguration()
        {
            return string.IsNullOrWhiteSpace(ValuePickerOption) ? string.Empty : GetHeavyParameter(ValuePickerOption, true);
        }

        /// <summary>The licence names of the tenant (the licence definitions the service keeps), for the licence controls.</summary>
        private static LicenseNameResolver LicenseNames()
        {
            string definitions = GetHeavyParameter("Office365_LicenseDef", true);
            return new LicenseNameResolver(string.IsNullOrWhiteSpace(definitions) ? null : LicenseCache.FromXml(definitions.Trim()));
        }

        /// <summary>Takes the control's result (its property resultProperty) as the value, without handing it back to the control.</summary>
        private void Follow(INotifyPropertyChanged viewModel, Func<string> result, string resultProperty = "SelectedItemsXml")
        {
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == resultProperty && !_pushingValue)
                {
                    _pushingValue = true;
                    try
                    {
                        Value = result();
                    }
                    finally
                    {
                        _pushingValue = false;
                    }
                }
            };
        }

        /// <summary>Hands a value set from outside to the control that edits it.</summary>
        private void PushValue(string value)
        {
            if (_pushingValue)
            {
                return;
            }
            _pushingValue = true;
            try
            {
                if (CheckTreeXMLConfigViewModel != null)
                {
                    CheckTreeXMLConfigViewModel.InitCheckedItems = value;
                    CheckTreeXMLConfigViewModel.ConfigurationXml = CheckTreeXMLConfigViewModel.ConfigurationXml;
                }
                if (LicenseOptionViewModel != null)
                {
                    LicenseOptionViewModel.InitCheckedItems = value;
                    LicenseOptionViewModel.ConfigurationXml = LicenseOptionViewModel.ConfigurationXml;
                }
                if (LicensePriceViewModel != null)
                {
                    LicensePriceViewModel.InitCheckedItems = value;
                    LicensePriceViewModel.ConfigurationXml = LicensePriceViewModel.ConfigurationXml;
                }
                if (WorkItemNotificationViewModel != null)
                {
                    WorkItemNotificationViewModel.InitCheckedItems = value;
                    WorkItemNotificationViewModel.ConfigurationXml = WorkItemNotificationViewModel.ConfigurationXml;
                }
                if (LicenseQuotaViewModel != null)
                {
                    LicenseQuotaViewModel.InitCheckedItems = value;
                    LicenseQuotaViewModel.ConfigurationXml = LicenseQuotaViewModel.ConfigurationXml;
                }
                if (ManagedDomainsViewModel != null)
                {
                    ManagedDomainsViewModel.InitItems = value;
                    ManagedDomainsViewModel.ConfigurationXml = ManagedDomainsViewModel.ConfigurationXml;
                }
                if (PasswordPolicyControl != null)
                {
                    PasswordPolicyControl.InitValue = value;
                }
                if (LicenseFilterViewModel != null)
                {
                    LicenseFilterViewModel.Model = LicenseFilterModel.FromXml(value) ?? new LicenseFilterModel();
                }
                if (LicenseFilterSimpleViewModel != null)
                {
                    LicenseFilterSimpleViewModel.Model = LicenseFilterModel.FromXml(value) ?? new LicenseFilterModel();
                }
                if (VAUFilterViewModel != null)
                {
                    VAUFilterViewModel.Model = LicenseProfileDataScopes.FromXml(value) ?? new LicenseProfileDataScopes();
                }
                if (ForestMappingViewModel != null)
                {
                    ForestMappingViewModel.ItemsXml = value;
                }
            }
            finally
            {
                _pushingValue = false;
            }
        }

        public void InitCheckTreeXMLConfigVM(bool displayOnlyRoots, bool displayDoNotEnforse, bool displayAttrPolicyConfigurationControls, bool singleSelect, bool ignoreOptions)
        {
            CheckTreeXMLConfigViewModel = new CheckTreeXMLConfigVM
            {
                DisplayOnlyRoots = displayOnlyRoots,
                DisplayDoNotEnforse = displayDoNotEnforse,
                DisplayDoNotEnforseOptions = displayDoNotEnforse && !ignoreOptions,
                DisplayAttrPolicyConfigurationControls = displayAttrPolicyConfigurationControls,
                SingleSelect = singleSelect,
                InitCheckedItems = InitValue
            };
            CheckTreeXMLConfigViewModel.ConfigurationXml = ControlConfiguration();
            Follow(CheckTreeXMLConfigViewModel, () => CheckTreeXMLConfigViewModel.SelectedItemsXml);
        }

        public void InitLicenseOptionViewModel(bool displayOnlyRoots, bool displayDoNotEnforse, bool displayAttrPolicyConfigurationControls, bool singleSelect, bool ignoreOptions)
        {
            LicenseOptionViewModel = new LicenseOptionViewModel
            {
                Hwnd = Hwnd,
                DefaultState = ignoreOptions ? NodeState.Ignore : NodeState.Assign,
                InitCheckedItems = InitValue
            };
            LicenseOptionViewModel.ConfigurationXml = ControlConfiguration();
            Follow(LicenseOptionViewModel, () => LicenseOptionViewModel.SelectedItemsXml);
        }

        public void InitLicensePriceVM()
        {
            LicensePriceViewModel = new LicensePriceVM { InitCheckedItems = InitValue };
            LicensePriceViewModel.ConfigurationXml = ControlConfiguration();
            Follow(LicensePriceViewModel, () => LicensePriceViewModel.SelectedItemsXml);
        }

        public void InitWorkItemNotificationVM()
        {
            WorkItemNotificationViewModel = new WorkItemNotificationVM { InitCheckedItems = InitValue };
            WorkItemNotificationViewModel.ConfigurationXml = ControlConfiguration();
            Follow(WorkItemNotificationViewModel, () => WorkItemNotificationViewModel.SelectedItemsXml);
        }

        public void InitLicenseQuotaVM()
        {
            LicenseQuotaViewModel = new LicenseQotaVM
            {
                CommMgr = CommunicationManager,
                RuleId = RefRule?.ID.ToString(),
                InitCheckedItems = InitValue
            };
            LicenseQuotaViewModel.GetCurrentLicenseQuotaCalculated();
            LicenseQuotaViewModel.ConfigurationXml = ControlConfiguration();
            Follow(LicenseQuotaViewModel, () => LicenseQuotaViewModel.SelectedItemsXml);
        }

        public void InitManagedDomainsVM()
        {
            ManagedDomainsViewModel = new ManagedDomainsVM(Hwnd) { InitItems = InitValue };
            ManagedDomainsViewModel.ConfigurationXml = ControlConfiguration();
            Follow(ManagedDomainsViewModel, () => ManagedDomainsViewModel.SelectedItemsXml);
        }

        public void InitPasswordPolicyVM()
        {
            PasswordPolicyControl = new PasswordPolicyControlVM { Hwnd = Hwnd, InitValue = InitValue };
            Follow(PasswordPolicyControl, () => PasswordPolicyControl.SelectedItemsXml);
        }

        /// <summary>The admin consent list; refreshControlValue reads the consent state from the service anew.</summary>
        public void InitAdminConsentControlVM(bool refreshControlValue)
        {
            AdminConsentControlViewModel = new AdminConsentControlViewModel { ParentVm = this, InitCheckedItems = InitValue };
            AdminConsentControlViewModel.ConfigurationXml = string.IsNullOrWhiteSpace(ValuePickerOption) ? string.Empty : GetHeavyParameter(ValuePickerOption, !refreshControlValue);
        }

        /// <summary>Reads the admin consent state from the service again into the consent list.</summary>
        public void UpdateAdminConsentControlVM()
        {
            if (AdminConsentControlViewModel != null)
            {
                AdminConsentControlViewModel.ConfigurationXml = string.IsNullOrWhiteSpace(ValuePickerOption) ? string.Empty : GetHeavyParameter(ValuePickerOption, false);
            }
        }

        public void InitLicenseFilterXMLConfigVM()
        {
            LicenseFilterViewModel = new LicenseFilterViewModel(LicenseNames())
            {
                Hwnd = Hwnd,
                Model = LicenseFilterModel.FromXml(InitValue) ?? new LicenseFilterModel()
            };
            Follow(LicenseFilterViewModel, () => LicenseFilterViewModel.Model?.ToXml(), nameof(LicenseFilterViewModel.Model));
        }

        public void InitLicenseFilterSimpleXMLConfigVM()
        {
            LicenseFilterSimpleViewModel = new LicenseFilterSimpleViewModel(LicenseNames())
            {
                Hwnd = Hwnd,
                Model = LicenseFilterModel.FromXml(InitValue) ?? new LicenseFilterModel()
            };
            Follow(LicenseFilterSimpleViewModel, () => LicenseFilterSimpleViewModel.Model?.ToXml(), nameof(LicenseFilterSimpleViewModel.Model));
        }

        public void InitVAUFilterXMLConfigVM()
        {
            VAUFilterViewModel = new VAUFilterViewModel
            {
                Hwnd = Hwnd,
                communicationMgr = CommunicationManager,
                Model = LicenseProfileDataScopes.FromXml(InitValue) ?? new LicenseProfileDataScopes()
            };
            Follow(VAUFilterViewModel, () => VAUFilterViewModel.Model?.ToXml(), nameof(VAUFilterViewModel.Model));
        }

        /// <summary>The licence actions; the list is built from the stored value once (the control edits it from then on).</summary>
        public void InitLicenseActionXMLConfigVM()
        {
            LicenseActionViewModel = new LicenseActionViewModel(LicenseActionModel.FromXml(InitValue) ?? new LicenseActionModel(), LicenseNames()) { Hwnd = Hwnd };
            Follow(LicenseActionViewModel, () => LicenseActionViewModel.Model?.ToXml(), nameof(LicenseActionViewModel.Model));
        }

        public void InitForestMappingViewModel()
        {
            ForestMappingViewModel = new ForestMappingViewModel { Hwnd = Hwnd, ParentVM = this, ItemsXml = InitValue };
            Follow(ForestMappingViewModel, () => ForestMappingViewModel.ResultItemsXml, nameof(ForestMappingViewModel.ResultItemsXml));
        }

        /// <summary>
        /// Registers the Azure application of the Microsoft 365 settings the parameter belongs to: the settings take the
        /// "RegisterApp" picker value as the order to save, register through the service and read themselves again.
        /// </summary>
        public void RegisterAzureApplication()
        {
            NotifyPickerListeners("RegisterApp");
        }

        public void InitServicePrincipalViewModel()
        {
            ServicePrincipalViewModel = new ServicePrincipalViewModel(this);
        }

        public void InitServicePrincipalConfiguredViewModel()
        {
            ServicePrincipalConfiguredViewModel = new ServicePrincipalConfiguredViewModel(this);
        }

        public void InitServicePrincipalAppStatusViewModel()
        {
            ServicePrincipalAppStatusViewModel = new ServicePrincipalAppStatusViewModel(this);
        }

        #endregion

        #region value helpers

        /// <summary>The value in double quotes for PowerShell (as it is when quoting is off or it is already quoted).</summary>
        public static string AddQuotes(string value, bool disableQuote)
        {
            return PickersProvider.AddQuotes(value, disableQuote);
        }

        /// <summary>The value without the double quotes AddQuotes put around it.</summary>
        public static string RemoveQuotes(string value, bool disableQuote)
        {
            if (disableQuote || string.IsNullOrEmpty(value))
                return value;
            string trimmed = value.Trim();
            if (trimmed.Length > 1 && trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
                return trimmed.Substring(1, trimmed.Length - 2);
            return value;
        }

        /// <summary>A distinguished name escaped for a double-quoted PowerShell string.</summary>
        public static string EscapeDNForPSString(string dn)
        {
            return QuoteDNForPS(dn, false);
        }

        public static string UnEscapeDNFromPSString(string value)
        {
            return UnQuoteDNForPS(value, false);
        }

        /// <summary>The distinguished name of an ADsPath ("LDAP://server/CN=…" gives "CN=…").</summary>
        public static string ExtractDN(string adsPath)
        {
            if (string.IsNullOrWhiteSpace(adsPath))
                return adsPath;
            int scheme = adsPath.IndexOf("://", StringComparison.Ordinal);
            string path = scheme >= 0 ? adsPath.Substring(scheme + 3) : adsPath;
            int slash = path.IndexOf('/');
            int equals = path.IndexOf('=');
            if (slash >= 0 && (equals < 0 || slash < equals))
                path = path.Substring(slash + 1);
            return path;
        }

        /// <summary>
        /// The content of a parameter the service keeps apart because it is large (licence definitions, option
        /// lists), read once and kept unless useCache is false.
        /// </summary>
        public static string GetHeavyParameter(string name, bool useCache)
        {
            lock (_heavyLock)
            {
                if (useCache && _heavyParameters.TryGetValue(name, out string cached))
                {
                    return cached;
                }
            }
            var cm = RootNode.GetRootNode()?.CommunicationManager ?? CommunicationMgr.GetCommunicationManager();
            string content = cm.GetParameterContent(name) ?? string.Empty;
            lock (_heavyLock)
            {
                _heavyParameters[name] = content;
            }
            return content;
        }

        public static void PurgeHeavyParametersContentCashe()
        {
            lock (_heavyLock)
            {
                _heavyParameters.Clear();
            }
        }

        /// <summary>The "value~display" pairs a picker option names ("#Name" or Name: the heavy parameter of that name).</summary>
        public static string GetTypePropertiesParameter(string valuePickerOption)
        {
            if (string.IsNullOrWhiteSpace(valuePickerOption))
                return string.Empty;
            return GetHeavyParameter(valuePickerOption.TrimStart('#').Trim(), true);
        }

        #endregion

        /// <summary>
        /// Opens the picker the parameter names for its value: a rule, a Microsoft Graph report, directory objects
        /// (the "…MF" pickers, whose name without the suffix gives the object kind), else its properties.
        /// </summary>
        private void PickerCommand(string valuePicker, string valuePickerOption)
        {
            if (valuePicker == "SelectRuleRawList")
            {
                RulePickerValue(valuePickerOption);
            }
            else if (valuePicker == "SelectMsGraphReport")
            {
                MsGraphReportPickerValue(valuePickerOption);
            }
            else if (valuePicker == "SpecifyCredentials")
            {
                SpecifyCredentialsPicker();
            }
            else if (valuePicker == "EditorPS")
            {
                EditorPicker(valuePickerOption);
            }
            else if (!string.IsNullOrWhiteSpace(valuePicker) && valuePicker.Contains("GenerationRuleExpressionBuilder"))
            {
                GenerationExpressionPicker(valuePicker, valuePickerOption);
            }
            else if (!string.IsNullOrWhiteSpace(valuePicker) && valuePicker.EndsWith("MF", StringComparison.Ordinal))
            {
                ADMFSelect(valuePicker.Substring(0, valuePicker.Length - 2), valuePickerOption);
            }
            else
            {
                string result = PickersProvider.ShowPropertiesPicker(Hwnd, Value as string, valuePickerOption);
                if (result != null)
                {
                    Value = result;
                }
            }
        }
    }
}
