/*
 * Builds and holds the WPF-bindable state for one command's parameter editor, and turns the user's
 * entries back into a CmdLetCommand. The static GetCommandExtViewModel factory walks every
 * parameter of every parameter set in the command description. It sorts the parameters the
 * PoShCommand lists as general into one "_Default" set and its more-option parameters into the
 * common set, in the PoShCommand's order. It also adds a fixed set of behavior parameters. The
 * selected set's PropertyChanged events keep SelectedParameterSetAllMandatoryParametersHaveValues
 * current. GetCmdLetCommand then reads the selected, common and behavior sets to produce the
 * command object.
 */
namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Management.Automation;
    using System.Windows;

    using Cyverex.PolicyManager.Common;

    /// <summary>
    /// Contains view specific data for command.
    /// </summary>
    public class CommandExtViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Name of a parameter set that is supposed to be shared between all other parameter sets.
        /// </summary>
        private const string SharedParameterSetName = "__AllParameterSets";

        #region Private Fields

        /// <summary>
        /// One static Star length is shared by all instances and returned by the Star property,
        /// which SetCommonParametersHeight uses for the expanded state.
        /// </summary>
        private static readonly GridLength star = new GridLength(1, GridUnitType.Star);
        private string _defaultParameterSetName;
        private bool _areCommonParametersExpanded;
        private ParameterSetExtViewModel _selectedParameterSet;

        /// <summary>
        /// Set to false by the factory; when true, CommonParameterVisibility is Collapsed whatever
        /// the common set holds.
        /// </summary>
        private bool _noCommonParameters;
        /// <summary>
        /// Holds the more-option parameters built by the factory, or stays null when none of them
        /// matched.
        /// </summary>
        private ParameterSetExtViewModel _comonParameters;
        private ParameterSetExtViewModel _behaviorParameters;

        /// <summary>
        /// Information about command.
        /// </summary>
        private ComInfo _commandInfo;

        /// <summary>
        /// Backing field for SelectedParameterSetAllMandatoryParametersHaveValues property.
        /// </summary>
        private bool _selectedParameterSetAllMandatoryParametersHaveValues;

        /// <summary>
        /// Backing field for CommonParametersHeight property.
        /// </summary>
        private GridLength _commonParametersHeight;
        #endregion


        /// <summary>
        /// Raised through OnNotifyPropertyChanged, only when a notifying property's value actually
        /// changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// When true, BehaviorParametersVisibility is Collapsed even if behavior parameters exist.
        /// </summary>
        public bool EnforceHideBehaviourSection { get; set; }

        /// <summary>
        /// Gets a value indicating if Cmdlet is enabled also in free version.
        /// </summary>
        public bool EnabledInFreeWareMode { get; set; }

        /// <summary>
        /// Gets a value indicating whether common parameters are expanded.
        /// </summary>
        public bool AreCommonParametersExpanded
        {
            get
            {
                return this._areCommonParametersExpanded;
            }

            set
            {
                // The equality guard stops redundant notifications and redundant height updates
                // when bindings write back the same value.
                if (this._areCommonParametersExpanded != value)
                {
                    this._areCommonParametersExpanded = value;
                    this.OnNotifyPropertyChanged(nameof(this.AreCommonParametersExpanded));

                    // Keeps CommonParametersHeight in step: Star when expanded, Auto when
                    // collapsed.
                    this.SetCommonParametersHeight();
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected parameter set.
        /// </summary>
        public ParameterSetExtViewModel SelectedParameterSet
        {
            get
            {
                return this._selectedParameterSet;
            }

            set
            {
                // Assigning the same instance again does nothing, so the handler is never attached
                // twice to one set.
                if (this._selectedParameterSet != value)
                {
                    if (this._selectedParameterSet != null)
                    {
                        // Detaching from the previous set stops its later changes from overwriting
                        // the flag that now belongs to the new selection.
                        this._selectedParameterSet.PropertyChanged -= new PropertyChangedEventHandler(this.SelectedParameterSet_PropertyChanged);
                    }

                    this._selectedParameterSet = value;

                    if (this._selectedParameterSet != null)
                    {
                        this._selectedParameterSet.PropertyChanged += new PropertyChangedEventHandler(this.SelectedParameterSet_PropertyChanged);
                        // Copies the new set's current state at once, because the handler only
                        // fires on later changes.
                        this.SelectedParameterSetAllMandatoryParametersHaveValues = this.SelectedParameterSet.AllMandatoryParametersHaveValues;
                    }
                    else
                    {
                        // With no selection nothing is missing, so the flag reads true and nothing
                        // that depends on it is held back.
                        this.SelectedParameterSetAllMandatoryParametersHaveValues = true;
                    }

                    this.OnNotifyPropertyChanged(nameof(this.SelectedParameterSet));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether all mandatory parameters of the selected parameter set have values.
        /// </summary>
        public bool SelectedParameterSetAllMandatoryParametersHaveValues
        {
            get
            {
                return this._selectedParameterSetAllMandatoryParametersHaveValues;
            }

            set
            {
                if (this._selectedParameterSetAllMandatoryParametersHaveValues != value)
                {
                    this._selectedParameterSetAllMandatoryParametersHaveValues = value;
                    this.OnNotifyPropertyChanged(nameof(this.SelectedParameterSetAllMandatoryParametersHaveValues));
                }
            }
        }

        /// <summary>
        /// Gets a list of a command's parameters view models
        /// </summary>
        public List<ParameterSetExtViewModel> ParameterSets
        {
            get
            {
                return this.parameterSets;
            }
        }

        /// <summary>
        /// Gets a ParameterSetTabControl visibility
        /// </summary>
        public Visibility ParameterSetTabControlVisibility
        {
            get
            {
                // Tabs appear only when there are two or more sets; the factory adds at most one,
                // so on that path they stay collapsed.
                return this.ParameterSets.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets a SingleParameterSetControl visibility
        /// </summary>
        public Visibility SingleParameterSetControlVisibility
        {
            get
            {
                // Exactly one set shows the single-set control instead of tabs; with 0 or 2 or
                // more sets it is collapsed.
                return this.ParameterSets.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a Command's common parameters.
        /// </summary>
        public ParameterSetExtViewModel CommonParameters
        {
            get
            {
                return this._comonParameters;
            }
        }

        /// <summary>
        /// Gets the common parameters visibility based on its existence.
        /// </summary>
        public Visibility CommonParameterVisibility
        {
            get
            {
                // Visible only when the common set exists and holds at least one parameter and
                // _noCommonParameters is false.
                if ((!this._noCommonParameters) &&  this.CommonParameters != null && this.CommonParameters.Parameters.Count > 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a Command's behavior parameters.
        /// </summary>
        public ParameterSetExtViewModel BehaviorParameters
        {
            get
            {
                return this._behaviorParameters;
            }
        }

        /// <summary>
        /// Gets the behavior parameters visibility based on its existence.
        /// </summary>
        public Visibility BehaviorParametersVisibility
        {
            get
            {
                // After the factory runs BehaviorParameters is never null, so visibility depends
                // on its count and on EnforceHideBehaviourSection.
                if (this.BehaviorParameters != null && this.BehaviorParameters.Parameters.Count > 0 && !this.EnforceHideBehaviourSection)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets a comon parameters height (either Star or Auto
        /// depending on whether they are expanded or not).
        /// </summary>
        public GridLength CommonParametersHeight
        {
            get 
            { 
                return this._commonParametersHeight; 
            }
            
            set
            {
                if (this._commonParametersHeight != value) 
                {
                    this._commonParametersHeight = value;
                    this.OnNotifyPropertyChanged(nameof(this.CommonParametersHeight));
                }
            }
        }

        /// <summary>
        /// Gets a visibility of a NoParameter textblock.
        /// </summary>
        public Visibility NoParameterVisibility
        {
            get
            {
                // For example, 0 sets, or 1 set with 0 parameters, shows the "no parameter" text;
                // 1 set with 2 parameters hides it.
                return this.ParameterSets.Count == 0 || (this.ParameterSets.Count == 1 && this.ParameterSets[0].Parameters.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a command's name.
        /// </summary>
        public string Name
        {
            get
            {
                // Falls back to an empty string until the factory has assigned _commandInfo.
                if (this._commandInfo != null)
                {
                    return this._commandInfo.Name;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a command's module.
        /// </summary>
        public string ModuleName
        {
            get
            {
                // A null module name is also turned into an empty string, so GetCmdLetCommand
                // never copies null into Module.
                if (this._commandInfo != null && this._commandInfo.ModuleName != null)
                {
                    return this._commandInfo.ModuleName;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the tooltip.
        /// Use for tooltip of command in ui
        /// </summary>
        public  string ToolTip { get; set; }

        public string Label { get; set; }

        public string CmdDescription { get; set; }

        public string ExtCommandId { get; set; }
        public string ExtensionId { get; set; }
        public string ExtensionVersion { get; set; }
        public string DetailsTitle
        {
            get
            {
                // The single-placeholder format yields Name unchanged.
                return string.Format(CultureInfo.CurrentCulture, "{0}", this.Name);
            }
        }

        /// <summary>
        /// Gets <GridLength>GridUnitType.Star</GridLength>
        /// </summary>
        public static GridLength Star
        {
            get { return star; }
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the CommandExtViewModel class.
        /// </summary>
        protected CommandExtViewModel()
        {
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Builds the command object to hand on from the current view model. The three parameter
        /// lists start empty, so they are not null when a set is missing. CommandType is always
        /// PSModule. PropertySetName is assigned only when a set is selected.
        /// </summary>
        public CmdLetCommand GetCmdLetCommand()
        {
            CmdLetCommand res = new CmdLetCommand();
            res.Command = this.Name;
            res.Parameters = new List<CmdLetParamsInfo>();
            res.CommonParameters = new List<CmdLetParamsInfo>();
            res.BehaviorParameters = new List<CmdLetParamsInfo>();

            res.Module = this.ModuleName;
            res.ExtCommandID = this.ExtCommandId;
            res.CommandType = PsCommandTypeEnum.PSModule;
            res.ExtModuleVersion = this.ExtensionVersion;
            res.ExtModuleID = this.ExtensionId;

            if (this.SelectedParameterSet != null)
            {
                // Only the selected set's values are taken; other parameter sets, if any, are not
                // included.
                res.Parameters = this.SelectedParameterSet.GetParams();
                res.PropertySetName = this.SelectedParameterSet.Name;
            }

            if (this.CommonParameters != null)
            {
                // Common parameters are read with the default GetParams call, unlike the behavior
                // set below.
                res.CommonParameters = this.CommonParameters.GetParams();
            }

            if (this.BehaviorParameters != null)
            {
                // Switch mode - mean reflect false value of switches  too
                res.BehaviorParameters = this.BehaviorParameters.GetParams(true);
            }

            return res;
        }
       
        #endregion

        #region Internal Methods and properties

        /// <summary>
        /// A view model of parameter sets.
        /// </summary>
        private List<ParameterSetExtViewModel> parameterSets = new List<ParameterSetExtViewModel>();

        /// <summary>
        /// Gets a value indicating whether a parameter set name is a "shared" parameter set name.
        /// </summary>
        /// <param name="name">Name to check.</param>
        /// <returns>True if a name is a "shared" parameter set name, otherwise false.</returns>
        internal static bool IsSharedParameterSetName(string name)
        {
            // Ordinal, case-insensitive match against the shared set name; name must not be null,
            // since Equals is called on it.
            return name.Equals(SharedParameterSetName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the Hidden flag of the first PoShCommand parameter whose name matches
        /// case-insensitively; it is false when there is no PoShCommand, no parameter list or no
        /// match.
        /// </summary>
        private static bool IsHiddenParameter(PoShCommand psCommand, string paramName)
        {
            if (psCommand != null && psCommand.Parameters != null && psCommand.Parameters.Count > 0)
            {
                var par = psCommand.Parameters.Find(o =>
                     String.Compare(paramName, o.Name, StringComparison.OrdinalIgnoreCase) == 0);
                if (par == null)
                    return false;
                else
                    return par.Hidden;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True only for a non-hidden parameter named, case-insensitively, in GeneralParameters;
        /// hidden ones are excluded even when listed.
        /// </summary>
        private static bool IsGeneralParameter(PoShCommand psCommand, string paramName)
        {
            if (IsHiddenParameter(psCommand, paramName))
                return false;

            if (psCommand != null &&
                psCommand.GeneralParameters != null &&
                psCommand.GeneralParameters.Count > 0 &&
                psCommand.GeneralParameters.Exists(o =>
                    String.Compare(paramName, o.Name, StringComparison.OrdinalIgnoreCase) == 0))
            {
                return true;
            }

        return false;
        }

        /// <summary>
        /// Returns the first case-insensitive name match from PoShCommand.Parameters, or null; the
        /// factory skips a parameter when this is null.
        /// </summary>
        private static PoShParameter GetParameter(PoShCommand psCommand, string paramName)
        {
            if (psCommand != null &&
                            psCommand.Parameters != null &&
                            psCommand.Parameters.Count > 0)
            {
                return psCommand.Parameters.Find(o =>
                    String.Compare(paramName, o.Name, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return null;
        }

        /// <summary>
        /// Same rule as IsGeneralParameter, checked against MoreOptionsParameters; a parameter can
        /// qualify for both lists and then gets two separate view models.
        /// </summary>
        private static bool IsMoreOptionParameter(PoShCommand psCommand, string paramName)
        {
            if (IsHiddenParameter(psCommand, paramName))
                return false;


            if (psCommand != null &&
                            psCommand.MoreOptionsParameters != null &&
                            psCommand.MoreOptionsParameters.Count > 0 &&
                            psCommand.MoreOptionsParameters.Exists(o =>
                                String.Compare(paramName, o.Name, StringComparison.OrdinalIgnoreCase) == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One row of the static behavior table: parameter name, UI label, parameter type name, and
        /// default value as text.
        /// </summary>
        internal class BehaviorPDef
        {
            public string Name { get; set; }
            public string Label { get; set; }
            public string Type { get; set; }
            public string Default { get; set; }
        }



        /// <summary>
        /// Seven fixed behavior parameters, three switches and four script blocks. They are added
        /// to every command whose behavior section is shown, in this order.
        /// </summary>
        private static List<BehaviorPDef> BehaviorParamsDefinitionMap = new List<BehaviorPDef>()
        { 
            new BehaviorPDef() { Name = "DontClearTargetSystemValue", Label = "Don't clear target system property", Default = "false", Type = typeof(SwitchParameter).ToString() },
            new BehaviorPDef() { Name = "IgnoreResult", Label = "Ignore PipeLine Data", Default = "false", Type = typeof (SwitchParameter).ToString()},
            new BehaviorPDef() { Name = "ContinueOnError", Label = "Continue on error", Default = "false", Type = typeof(SwitchParameter).ToString() },
            new BehaviorPDef() { Name = "ExecuteIf", Label = "Execute if (condition)", Default = "", Type = typeof(ScriptBlock).ToString() },
            new BehaviorPDef() { Name = "ToResult", Label = "To Result", Default = "", Type = typeof(ScriptBlock).ToString() },
            new BehaviorPDef() { Name = "ToError", Label = "To Error", Default = "", Type = typeof(ScriptBlock).ToString() },
            new BehaviorPDef() { Name = "ExecuteIfSuccess", Label = "Execute (if no error)", Default = "", Type = typeof(ScriptBlock).ToString() }
        };

        /// <summary>
        /// Gets a CommandExtViewModel instance from CommandInfo instance.
        /// </summary>
        /// <param name="commandInfo">Command information.</param>
        /// <param name="editMode">Flag, which controls hidden/visible control for edit only parameters</param>
        /// <returns>CommandExtViewModel instance.</returns>
        internal static CommandExtViewModel GetCommandExtViewModel(ComInfo commandInfo, 
            bool editMode,
            PoShCommand psCommand,
            Window parentHWND,
            bool showBehaviorSection,
            CmdLetCommand cmd,
            CommandExtViewModel viewModel = null)
        {
            if (commandInfo == null)
            {
                throw new ArgumentNullException(nameof(commandInfo));
            }

            // Passing an existing instance re-populates it; ParameterSets is not cleared first, so
            // new sets are appended to what it already holds.
            viewModel = viewModel ?? new CommandExtViewModel();
            // psCommand is dereferenced here without a null check, so the factory needs a non-null
            // PoShCommand even though the helper methods accept null.
            viewModel.Label = psCommand.Label;
            viewModel.EnabledInFreeWareMode = psCommand.EnabledInFreeWareMode;
            // A null, empty or whitespace label falls back to the command name.
            if (String.IsNullOrWhiteSpace(viewModel.Label))
                viewModel.Label = commandInfo.Name; // default label if not set is comand name

            viewModel.CmdDescription = psCommand.Description;
            viewModel.ExtCommandId = psCommand.Id;
            // ToolTip is only assigned in design mode and is left unchanged otherwise.
            if (RootNode.DesignModeActivated == true)
                viewModel.ToolTip = psCommand.ToolTip ?? psCommand.Command;

            viewModel._commandInfo = commandInfo;
            viewModel._noCommonParameters = false;
            Dictionary<string, ParameterExtViewModel> moreOptionParams = new Dictionary<string, ParameterExtViewModel>();
            Dictionary<string, ParameterExtViewModel> generalParams = new Dictionary<string, ParameterExtViewModel>();
            viewModel._defaultParameterSetName = "_Default";

            // Each parameter name is handled once per list: the first set it appears in supplies
            // the set name given to its view model. Both dictionaries use the default comparer,
            // which is case-sensitive.
            foreach (var comPset in commandInfo.ParameterSets)
            {
                foreach (var comPar in comPset.Parameters)
                {
                    if (!moreOptionParams.ContainsKey(comPar.Name))
                    {
                        if (IsMoreOptionParameter(psCommand, comPar.Name))
                        {
                            PoShParameter parameter = GetParameter(psCommand, comPar.Name);
                            if (parameter != null)
                            {
                                // The view model wraps the command's parameter info with the
                                // PoShParameter's extended possible values and receives the
                                // negated editMode flag.
                                ParameterExtViewModel parameterViewModel =
                                      new ParameterExtViewModel(new MyCommandParameterInfo(comPar)
                                      { ExtendedPossibleValues = parameter.ExtendedPossibleValues },
                                      comPset.Name, parameter, !editMode);
                                parameterViewModel.Hwnd = parentHWND;
                                // RefCommand links the parameter to the command being edited;
                                // behavior parameters built later get no RefCommand.
                                parameterViewModel.RefCommand = cmd;
                                moreOptionParams.Add(comPar.Name, parameterViewModel);
                            }
                        }
                    }

                    if (!generalParams.ContainsKey(comPar.Name))
                    {
                        if (IsGeneralParameter(psCommand, comPar.Name))
                        {
                            PoShParameter parameter = GetParameter(psCommand, comPar.Name);
                            if (parameter != null)
                            {
                                ParameterExtViewModel parameterViewModel =
                                    new ParameterExtViewModel(new MyCommandParameterInfo(comPar)
                                    { ExtendedPossibleValues = parameter.ExtendedPossibleValues },
                                    comPset.Name, parameter, !editMode);
                                parameterViewModel.Hwnd = parentHWND;
                                parameterViewModel.RefCommand = cmd;
                                generalParams.Add(comPar.Name, parameterViewModel);
                            }
                        }
                    }
                }
            }

            // GENERAL ITEMS
            if (generalParams.Count > 0)
            {
                List<ParameterExtViewModel> generalViewModels = new List<ParameterExtViewModel>();
                // The dictionary order follows discovery order, so the loop below re-orders by
                // GeneralParameters instead. For example, with refs [B, A] and found [A, B], the
                // set becomes [B, A].
                List<ParameterExtViewModel> reflist = generalParams.Values.ToList();
                // organize items acording to to GeneralParameters tag
                if (psCommand.GeneralParameters != null && psCommand.GeneralParameters.Count > 0)
                {
                    foreach (PoShParameterRef refp in psCommand.GeneralParameters)
                    {
                        ParameterExtViewModel modelParRef = reflist.Find(z => String.Compare(z.Name, refp.Name, StringComparison.OrdinalIgnoreCase) == 0);
                        if (modelParRef != null)
                            generalViewModels.Add(modelParRef);
                    }
                }
                if (generalViewModels.Count > 0)
                {
                    // All general parameters go into one set named "_Default", so the command's
                    // own parameter-set split is not shown in the UI.
                    viewModel.ParameterSets.Add(new ParameterSetExtViewModel("_Default", generalViewModels));
                }
            }

            // MORE OPTION ITEMS
            if (moreOptionParams.Count > 0)
            {
                List<ParameterExtViewModel> moreOptionViewModels = new List<ParameterExtViewModel>();
                // Re-orders the more-option parameters by the MoreOptionsParameters list, the same
                // way as the general ones.
                List<ParameterExtViewModel> moreList = moreOptionParams.Values.ToList();
                // organize items acording to to MoreOptions tag
                if (psCommand.MoreOptionsParameters != null && psCommand.MoreOptionsParameters.Count > 0)
                {
                    foreach (PoShParameterRef refp in psCommand.MoreOptionsParameters)
                    {
                        ParameterExtViewModel modelParRef = moreList.Find(z => String.Compare(z.Name, refp.Name, StringComparison.OrdinalIgnoreCase) == 0);
                        if (modelParRef != null)
                            moreOptionViewModels.Add(modelParRef);
                    }
                }
                if (moreOptionViewModels.Count > 0)
                {
                    // The common set has an empty name and is not added to ParameterSets, so it
                    // never shows as a tab.
                    viewModel._comonParameters = new ParameterSetExtViewModel(String.Empty, moreOptionViewModels);
                }
            }



            if (viewModel.parameterSets.Count > 0)
            {
                // The first set is selected, which attaches the change handler and seeds the
                // mandatory-values flag.
                viewModel.SelectedParameterSet = viewModel.ParameterSets[0];
            }
            else
            {
                // With no sets there is nothing to fill in, so the flag is forced true.
                viewModel.SelectedParameterSetAllMandatoryParametersHaveValues = true;
            }

            // Called explicitly because the expanded flag was never set here, so its setter has
            // not yet set the height.
            viewModel.SetCommonParametersHeight();

            List<ParameterExtViewModel> behaviorParameters = new List<ParameterExtViewModel>();
            if (showBehaviorSection)
            {
                AddBehaviorParams(ref behaviorParameters, editMode, parentHWND);
            }
            // An empty behavior set is still created when the section is hidden, so
            // BehaviorParameters is non-null and its visibility is Collapsed.
            viewModel._behaviorParameters = new ParameterSetExtViewModel(String.Empty, behaviorParameters);

            return viewModel;
        }

        /// <summary>
        /// Appends one optional, non-dynamic, position-0 view model per entry in
        /// BehaviorParamsDefinitionMap to lst. Each carries the entry's label and default, an empty
        /// parameter-set name, and the negated editMode flag.
        /// </summary>
        public static void AddBehaviorParams(ref List<ParameterExtViewModel> lst, bool editMode, Window parentHWND)
        {
            foreach(var behaviorP in BehaviorParamsDefinitionMap)
            {
                ComParamInfo cp = new ComParamInfo();
                cp.Name = behaviorP.Name;
                cp.ParameterTypeStr = behaviorP.Type;
                cp.IsDynamic = false;
                cp.IsMandatory = false;
                cp.Position = 0;

                // The PoShParameter is built here rather than looked up, so behavior parameters
                // are never hidden or disabled.
                PoShParameter poparam = new PoShParameter
                {
                    Default = behaviorP.Default,
                    Disabled = false,
                    Hidden = false,
                    Label = behaviorP.Label,
                    Name = behaviorP.Name
                };
                ParameterExtViewModel param = new ParameterExtViewModel(new MyCommandParameterInfo(cp) { ExtendedPossibleValues = poparam.ExtendedPossibleValues },
                                                         "", poparam, !editMode);
                param.Hwnd = parentHWND;
                lst.Add(param);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Toggles setup of CommonParametersHeight between "Star" and "Auto".
        /// </summary>
        private void SetCommonParametersHeight()
        {
            // Star lets the expanded common section take the remaining grid space; Auto shrinks it
            // to its content.
            this.CommonParametersHeight = this.AreCommonParametersExpanded ? Star : GridLength.Auto;
        }

        /// <summary>
        /// General function for signaling property value change.
        /// </summary>
        /// <param name="propertyName">String containing name of property that changed value.</param>
        private void OnNotifyPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only changes to AllMandatoryParametersHaveValues are mirrored; it is attached only to
        /// the current SelectedParameterSet, so SelectedParameterSet is non-null when it runs.
        /// </summary>
        private void SelectedParameterSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!e.PropertyName.Equals(nameof(ParameterSetExtViewModel.AllMandatoryParametersHaveValues)))
            {
                return;
            }

            this.SelectedParameterSetAllMandatoryParametersHaveValues = this.SelectedParameterSet.AllMandatoryParametersHaveValues;
        }

        #endregion
    }
}
