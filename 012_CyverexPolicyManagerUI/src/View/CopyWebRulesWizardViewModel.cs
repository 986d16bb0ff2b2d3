/*
 * Drives a dialog that either copies an existing web query rule's parameter values or modifies
 * rule scopes, depending on the constructor's modeCopy flag. The constructor builds the rule
 * picker list and a table of parameter defaults for each rule. It then looks up the AD extension's
 * scope variables in the module definitions and wraps them in an ExtSettingsItemCopyRulesWizard
 * held in SettingsItems. CopyCommand pushes the picked rule's defaults, or a reset, into that
 * item, and GetResult hands the edited values back once the window has closed with a true
 * DialogResult. Every command acts on the window passed in, so that window must be shown modally.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Ui.Communication.TaskResult;
using Cyverex.PolicyManager.Ui.Communication.WcfEnt;
using Cyverex.PolicyManager.Ui.Communication.WcfEnt.Model;
using Cyverex.PolicyManager.Ui.Communication.WcfEnt.Model.CMDLetResults;
using Cyverex.PolicyManagerUI.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.SmartText;
using Cyverex.PolicyManagerUI.TreeItems;
namespace Cyverex.PolicyManagerUI.View
{
    public class CopyWebRulesWizardViewModel : VMBase, IActionListModelHelper
    {
        /// <summary>
        /// Supplies the left tree and the communication manager that this dialog reuses.
        /// </summary>
        private ConfigWindowViewModel _parentVM;
        /// <summary>
        /// Page index read by Page1Visibility and BackCommand, where 0 is the first page.
        /// </summary>
        private int _wizardStep;
        private int _wizardPreviousStep;
        private bool _changeScopes;
        private bool _enableChangeScopes;
        private bool _isBusy;

        /// <summary>
        /// Guid.Empty here stands for the "Use Extensions Default" entry in Rules, not a real rule.
        /// </summary>
        System.Guid _selectedCopyRule = System.Guid.Empty;
        /// <summary>
        /// Parameter defaults keyed by rule ID, filled in the constructor; a rule whose
        /// QueryVariables or Parameters is null gets no entry.
        /// </summary>
        Dictionary<Guid, List<ExtSetVal>> _defaults = new Dictionary<Guid, List<ExtSetVal>>();

        public static bool ChahgeScopeState = false;
        public static bool CreateSectionState = false;
        public static System.Guid SelectedRuleState = System.Guid.Empty;

        private System.Windows.Window Hwnd { get; set; }

        public object SettingsItems { get; set; }


        /// <summary>
        /// Setting this also sets EnableChangeScopes to the same value, so turning scope changes
        /// off disables them as well.
        /// </summary>
        public bool ChangeScopes
        {
            get { return _changeScopes; }
            set
            {
                _changeScopes = value;

                Notify("ChangeScopes");

                EnableChangeScopes = value;
            }
        }

        public bool AUModifyMode { get; set; }

        public bool EnableChangeScopes
        {
            get { return _enableChangeScopes; }
            set
            {
                _enableChangeScopes = value;

                Notify("EnableChangeScopes");
            }
        }

        public bool  CreateWebRoleDelegationSection { get; set; }

        public string NewLabelName { get; set; }

        public bool IsModifyWorkingMode { get; set; }

        /// <summary>
        /// Shown only in copy mode; modify mode hides the delegation option.
        /// </summary>
        public Visibility DelegationCheckBoxVisibility
        {
            get
            {
                if (!IsModifyWorkingMode)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public String Caption
        {
            get { if (!IsModifyWorkingMode)
                    return "Copy Rules Wizard";
                return "Modify Rules"; }
        }

        public class RuleNameGuidItem
        {
            public RuleNameGuidItem(string name, System.Guid value)
            {
                Name = name; 
                Value = value;
            }

            public string Name { get; set; }
            public System.Guid Value { get; set; }
        }

        public System.Collections.ObjectModel.ObservableCollection<RuleNameGuidItem> Rules { get; set; }

        /// <summary>
        /// Only stores the choice; the stored defaults are applied when CopyCommand runs, not when
        /// the selection changes.
        /// </summary>
        public System.Guid SelectedCopyRule
        {
            get { return _selectedCopyRule; }
            set
            {
                _selectedCopyRule = value;

                Notify(""); 
            }
        }

        /// <summary>
        /// Casts SettingsItems back to the wizard item built in the constructor, so SettingsItems
        /// must not be replaced with an object of another type.
        /// </summary>
        public List<ExtSetVal> GetResult()
        {
            return ((ExtSettingsItemCopyRulesWizard) SettingsItems).GetResult();
        }

        /// <summary>
        /// modeCopy defaults to true; passing false selects modify mode, which presets ChangeScopes
        /// and changes the captions and the parameter set built below.
        /// </summary>
        public CopyWebRulesWizardViewModel(ConfigWindowViewModel parentVM,  System.Windows.Window hwnd, List<PSQueryPolicy> rules, bool modeCopy = true)
        {
      
            IsModifyWorkingMode = !modeCopy;
            if (IsModifyWorkingMode)
            {
                ChangeScopes = true;
                EnableChangeScopes = true;
            }

            _parentVM = parentVM;

            Rules = new System.Collections.ObjectModel.ObservableCollection<RuleNameGuidItem>();

            // The first entry pairs the default choice with Guid.Empty, which CopyCommand treats
            // as a reset.
            Rules.Add( new RuleNameGuidItem("Use Extensions Default", Guid.Empty));

            foreach (var rule in rules)
            {
                Rules.Add(new RuleNameGuidItem(rule.RuleName, rule.ID));

                // Each parameter's Name becomes Id and its InitValue becomes Val; for example, a
                // parameter Depth with InitValue 2 yields {Id=Depth, Val=2}. Dictionary.Add
                // requires the rule IDs to be distinct.
                var defaults = new List<ExtSetVal>();
                if (rule.QueryVariables != null && rule.QueryVariables.Parameters != null)
                {
                    foreach (var par in rule.QueryVariables.Parameters)
                    {
                        defaults.Add(new ExtSetVal { Id = par.Name, Val = par.InitValue });
                    }

                    _defaults.Add(rule.ID, defaults);
                }
            }

            CommunicationManager = _parentVM.CommunicationManager;
           
            _wizardStep = 0;
            _wizardPreviousStep = 0;

            // The as cast yields null if the node found is not an ExtensionsConfigContrainer.
            var extNode = RootNode.FindNode(_parentVM.LeftTreeItems, typeof(ExtensionsConfigContrainer)) as ExtensionsConfigContrainer;
            

            var plist = new List<PoShSetting>();

            try
            {
                //Lets Get description from Ext. 
                var ExtDefinitions = RootNode.GetModulesInformation(CommunicationManager);
                // Each missing piece throws only to reach the catch, which logs and keeps plist as
                // built so far, so the wizard still opens with fewer or no parameters.
                if (ExtDefinitions == null || ExtDefinitions.Count == 0)
                    throw new InvalidOperationException();

                var ADExtDefintion = ExtDefinitions.Find(f => f.Id == "PM.Ext.AD");

                if (ADExtDefintion == null)
                    throw new InvalidOperationException();

                var ADExtScopeFormDefinition = ADExtDefintion.FormDefinitions.Find(f => f.FormId == "PM.Ext.AD.WebQueryDefault");

                var ADExtWebQueryScopeFormDefinition = ADExtDefintion.FormDefinitions.Find(f => f.FormId == "PM.Ext.AD.WebQueryScopes");

                if (ADExtScopeFormDefinition == null || ADExtWebQueryScopeFormDefinition == null)
                    throw new InvalidOperationException();

                var pscope = ADExtScopeFormDefinition.QueryVariables.Find(ps => ps.Id == "FormScope");

                if (pscope == null)
                    throw new InvalidOperationException();

                // FormScope always comes first; copy mode then appends every WebQueryScopes
                // variable, while modify mode keeps only the scope.
                plist.Add(pscope);

                if (!IsModifyWorkingMode)
                {
                    foreach (var p in ADExtWebQueryScopeFormDefinition.QueryVariables)
                        plist.Add(p);
                }
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "CopyWebRulesWizardViewModel>>{0}");
            }


            // Built after the try block, so SettingsItems exists even when the definition lookup
            // failed.
            SettingsItems = new ExtSettingsItemCopyRulesWizard(extNode, "PM.Ext.AD", "Active Directory", 
                plist, false);

            // Hwnd is assigned last; the commands need it, but none of them can run before
            // construction ends.
            Hwnd = hwnd;
        }

        public ICommand CopyCommand
        {
            get
            {
                // Each access to the getter builds a fresh RCommand whose can-execute check always
                // returns true.
                var RunCmd = new RCommand(() =>
                    {
                        // The default entry clears ExtSettings before refilling. A real rule
                        // replaces them with its stored defaults, and a rule with no entry in
                        // _defaults leaves the settings untouched.
                        if (SelectedCopyRule == Guid.Empty)
                        {
                            ((ExtSettingsItemCopyRulesWizard) SettingsItems).ExtSettings = null;
                            ((ExtSettingsItemCopyRulesWizard) SettingsItems).FillSettings();
                        }
                        else
                        {
                            if (_defaults.ContainsKey(SelectedCopyRule))
                            {
                                ((ExtSettingsItemCopyRulesWizard) SettingsItems).ExtSettings =
                                    _defaults[SelectedCopyRule];
                                ((ExtSettingsItemCopyRulesWizard) SettingsItems).FillSettings();
                            }
                        }
                    },
                    () => true);

                return RunCmd;
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                var RunCmd = new RCommand(() =>
                    {
                        // DialogResult can only be set on a window shown with ShowDialog;
                        // otherwise WPF throws InvalidOperationException.
                        Hwnd.DialogResult = false;

                        Hwnd.Close();
                    },
                    () => true);

                return RunCmd;
            }
        }
        public ICommand CreateEmptyRuleCommand
        {
            get
            {
                var RunCmd = new RCommand(() =>
                    {
                        // Also sets EnableChangeScopes, so the dialog reports success with scope
                        // changes turned on.
                        ChangeScopes = true;

                        Hwnd.DialogResult = true;

                      

                        Hwnd.Close();
                    },
                    () => true);

                return RunCmd;
            }
        }
      
        /// <summary>
        /// Visible only while _wizardStep is 0.
        /// </summary>
        public Visibility Page1Visibility
        {
            get
            {
                if (_wizardStep != 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

      
        /// <summary>
        /// Closing with a true result is the success path for both copy and modify.
        /// </summary>
        private void OnFinish()
        {
            Hwnd.DialogResult = true;
            Hwnd.Close();

        }

        private bool NextCommandAvaliable()
        {
            return true;
        }

        public string NextButtonName
        {
            get{
                if (!IsModifyWorkingMode)
                    return "Copy";
                return "Modify";
            }
        }

        public ICommand NextCommand
        {
            get
            {
                // Notify runs after the window has already closed.
                var RunCmd = new RCommand(() =>
                    {
                        OnFinish();
                        Notify("");
                    },
                                          NextCommandAvaliable);
                return RunCmd;
            }
        }

        private bool BackCommandAvaliable()
        {
            return _wizardStep != 0;
        }

        public ICommand BackCommand
        {
            get
            {
                var RunCmd = new RCommand(() =>
                    {
                        // The step never drops below 0, and BackCommandAvaliable disables the
                        // command on step 0 anyway.
                        _wizardPreviousStep = _wizardStep;
                        if (_wizardStep > 0) _wizardStep--;
                        Notify("");
                    },
                                          BackCommandAvaliable);
                return RunCmd;
            }
        }

        /// <summary>
        /// Raises the named change notification and then an empty-named one.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify("IsBusy");
                Notify("");
            }
        }
        public CommunicationMgr CommunicationManager { get; private set; }

        /// <summary>
        /// Gives IActionListModelHelper users access to this view model as a VMBase.
        /// </summary>
        public VMBase GetVmBase()
        {
            return this;
        }

        /// <summary>
        /// Calls Notify with an empty name, as the other setters here do after broad changes.
        /// </summary>
        public void Update()
        {
            Notify("");
        }

    }
}
