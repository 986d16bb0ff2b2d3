/*
 * Backs the dialog that edits the policy for one attribute. It loads any stored policy details
 * from an AttrPropDef into pairs of flags and values, lets bindings and nested picker dialogs
 * change them, and turns them back into an AttributePolicyDetails in GetAttributePolicyDetails.
 * For license options, Azure admin units and license profiles, the constructor also starts a
 * loader; the unit and profile loaders fetch reference data on a task and rebuild their lists in a
 * continuation, holding IsBusy meanwhile so dependent commands stay disabled. Selected ids are
 * kept in PossibleValues and Default as Base64 of UTF-8 JSON, decoded on load and re-encoded by
 * OkCommand just before the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Policies;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder;
using Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;
using Newtonsoft.Json;  

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// View model for the attribute policy dialog; the constructor must run with a non-null
    /// AttrPropDef, because its Id drives every branch that picks which sections and loaders apply.
    /// </summary>
    internal class AttributePolicySettingsViewModel : VMBase
    {
        /// <summary>
        /// Attribute ids that get the alternate-name generation section; the constructor checks the
        /// edited attribute's Id against this list to set _showAlternativeGeneration.
        /// </summary>
        private readonly List<string> AltNamingProperties = new List<string>
        {
            "UserPrincipalName",
            "DisplayName",
            "MailPrefix",
            "SamAccountName",
            "FullName",
            "UserPrincipalNamePrefix",
            "Alias",
            "PrimarySMTPPrefix"
        };

        /// <summary>
        /// Fixed in the constructor and never changed afterwards, so the Visibility properties
        /// built on these two flags need no change notification.
        /// </summary>
        private bool _showAlternativeGeneration;
        /// <summary>
        /// Set only for UserPrincipalName and UserPrincipalNamePrefix.
        /// </summary>
        private bool _showPrefixValidation;

        /// <summary>
        /// May be null until one of the wrapper properties below is read or written, since those
        /// call EnsureAltNamePolicy first and so replace a null with the default policy.
        /// </summary>
        public AlternateNamePolicy AltNamePolicy { get; set; }

        /// <summary>
        /// Each Has flag switches one policy setting on. GetAttributePolicyDetails copies the
        /// matching value only when its flag is set and the value is not blank, and the general
        /// checks in CanOkCommand block OK while a flag is set but its value is blank.
        /// </summary>
        public bool HasMinValue { get; set; }
        public bool HasMaxValue { get; set; }
        public bool HasMask { get; set; }
        public bool HasAltLablel { get; set; }
        public bool HasGenerationValue { get; set; }
        public bool HasProhibitedValue { get; set; }
        public bool HasDefaultValue { get; set; }
        public bool HasPossValue { get; set; }
        public bool IsRequired { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public bool AllowManual { get; set; }
        /// <summary>
        /// When HasMinValue or HasMaxValue is set, CanOkCommand treats null, 0 or a negative number
        /// as invalid, so a checked limit must be 1 or more.
        /// </summary>
        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }
        public string Mask { get; set; }
        public string AltLablel { get; set; }
        public string MaskError { get; set; }
        public string ProhibitedChars { get; set; }
        public string Generation { get; set; }

        /// <summary>
        /// Controls whether GetAttributePolicyDetails writes AltNamePolicy as XML at all. The
        /// constructor sets it true only after a stored alternate policy parses successfully;
        /// otherwise it stays false unless a binding changes it.
        /// </summary>
        public bool HasAltGenerationValue { get; set; }

        /// <summary>
        /// Maps the fixed _showAlternativeGeneration flag to Visible or Collapsed for the
        /// alternate-generation panel.
        /// </summary>
        public System.Windows.Visibility ShowAlternativeGeneration
        {
            get
            {
                if (!_showAlternativeGeneration)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Maps the fixed _showPrefixValidation flag to Visible or Collapsed for the prefix
        /// validation option.
        /// </summary>
        public System.Windows.Visibility ShowPrefixValidation
        {
            get
            {
                if (!_showPrefixValidation)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Replaces a null AltNamePolicy with AlternateNamePolicy.GetDefault() before use. This
        /// also covers the case where parsing the stored XML threw in the constructor and left the
        /// property null.
        /// </summary>
        private void EnsureAltNamePolicy()
        {
            if (AltNamePolicy == null)
            {
                AltNamePolicy = AlternateNamePolicy.GetDefault();
            }
        }

        /// <summary>
        /// Reads and writes go straight through to AltNamePolicy and raise their own notification,
        /// so the view model holds no separate copy that could drift from the policy object.
        /// </summary>
        public string AltGeneration
        {
            get
            {
                EnsureAltNamePolicy();
                return AltNamePolicy.AlternateGenerationRule;
            }
            set
            {
                EnsureAltNamePolicy();
                AltNamePolicy.AlternateGenerationRule = value;
                Notify(() => AltGeneration);
            }
        }

        /// <summary>
        /// Pass-through to AltNamePolicy.CounterFormat; it is only persisted when
        /// GetAttributePolicyDetails serialises the whole policy.
        /// </summary>
        public string CounterFormat
        {
            get
            {
                EnsureAltNamePolicy();
                return AltNamePolicy.CounterFormat;
            }
            set
            {
                EnsureAltNamePolicy();
                AltNamePolicy.CounterFormat = value;
                Notify(() => CounterFormat);
            }
        }

        /// <summary>
        /// Pass-through to AltNamePolicy.PrefixValidation; the matching checkbox is only visible
        /// for the two UPN attribute ids.
        /// </summary>
        public bool PrefixValidation
        {
            get
            {
                EnsureAltNamePolicy();
                return AltNamePolicy.PrefixValidation;
            }
            set
            {
                EnsureAltNamePolicy();
                AltNamePolicy.PrefixValidation = value;
                Notify(() => PrefixValidation);
            }
        }

        /// <summary>
        /// Pass-through to AltNamePolicy.IncludeContacts, saved with the rest of the policy.
        /// </summary>
        public bool IncludeContacts
        {
            get
            {
                EnsureAltNamePolicy();
                return AltNamePolicy.IncludeContacts;
            }
            set
            {
                EnsureAltNamePolicy();
                AltNamePolicy.IncludeContacts = value;
                Notify(() => IncludeContacts);
            }
        }

        /// <summary>
        /// The chosen mode matters to CanOkCommand: the two TryAlternative modes require a
        /// non-blank AltGeneration before OK is enabled.
        /// </summary>
        public ConflictResolutionMode ConflictResolution
        {
            get
            {
                EnsureAltNamePolicy();
                return AltNamePolicy.ConflictResolution;
            }
            set
            {
                EnsureAltNamePolicy();
                AltNamePolicy.ConflictResolution = value;
                Notify(() => ConflictResolution);
            }
        }

        /// <summary>
        /// Builds a new collection on every read. Each item pairs the text shown to the user with
        /// the ConflictResolutionMode stored in AltNamePolicy.
        /// </summary>
        public ObservableCollection<ConflictResolutionItem> ConflictResolutionList
        {
            get
            {
                return new ObservableCollection<ConflictResolutionItem>()
                {
                    new ConflictResolutionItem(){Name = "Continue and Suffix the Name Attribute with a numeric counter", Value = ConflictResolutionMode.ContinueAndSuffixWithCounter},
                    new ConflictResolutionItem(){Name = "Stop and Notify User", Value = ConflictResolutionMode.StopAndNotify},
                    new ConflictResolutionItem(){Name = "Try Alternative Generation Rule On Fail Stop and Notify User", Value = ConflictResolutionMode.TryAlternativeStopAndNotify},
                    new ConflictResolutionItem(){Name = "Try Alternative Generation Rule On Fail Continue and Suffix the Name Attribute with a numeric counter", Value = ConflictResolutionMode.TryAlternativeAndSuffixWithCounter},
                };
            }
        }

        /// <summary>
        /// Admin units selected for the policy. FillAzureAU rebuilds it from the stored ids, AddAU
        /// and RemoveAU edit it, and OkCommand writes its ids into PossibleValues.
        /// </summary>
        private MTObservableCollection<AzureAUItem> _azureAUItems = new MTObservableCollection<AzureAUItem>();
        public MTObservableCollection<AzureAUItem> AzureAUItems
        {
            get
            {
                return _azureAUItems;
            }
        }

        /// <summary>
        /// License profiles selected for the policy. FillProfiles rebuilds it from the stored ids,
        /// AddProfile and RemoveProfile edit it, and OkCommand writes its ids into PossibleValues.
        /// </summary>
        private MTObservableCollection<LicenseProfItem> _profileItems = new MTObservableCollection<LicenseProfItem>();
        public MTObservableCollection<LicenseProfItem> ProfileItems
        {
            get
            {
                return _profileItems;
            }
        }

        /// <summary>
        /// Set by FillProfiles from the decoded Default value or by DefaultProfileCommand;
        /// OkCommand serialises the whole object to JSON and then Base64 into Default.
        /// </summary>
        public LicenseProfItem DefaultLicenseProfile { get; set; }

        /// <summary>
        /// Shows an empty string unless a default profile with a non-blank Id is set.
        /// </summary>
        public string DefaultProfile
        {
            get
            {
                if (DefaultLicenseProfile != null && !string.IsNullOrWhiteSpace(DefaultLicenseProfile.Id))
                {
                    return DefaultLicenseProfile.Name;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens the profile picker with an empty current-value list and the extra flag set to
        /// true, using the id-to-name dictionary filled by FillProfiles. It can run only while no
        /// load is in progress.
        /// </summary>
        public ICommand DefaultProfileCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    SelectLicnseProfilesView view = new SelectLicnseProfilesView();
                    SelectLicnseProfilesVM vm = new SelectLicnseProfilesVM(_parentVm, _dicAllProfiles, new List<string>(), true);
                    vm.Hwnd = view;
                    view.DataContext = vm;
                    view.Owner = Hwnd;
                    var result = view.ShowDialog();
                    if (result == true)
                    {
                        // Every selected row overwrites DefaultLicenseProfile, so when several
                        // rows are selected the last one in list order becomes the default.
                        foreach (var item in vm.ProfileItems.Where(z => z.IsSelected == true).ToList())
                        {
                            DefaultLicenseProfile = new LicenseProfItem() { Id = item.Id, Name = item.Name, Description = item.Description };
                            Notify(() => DefaultProfile);
                        }
                        // Raised after a confirmed choice even when nothing was selected, so
                        // bindings and command states are re-read.
                        Notify("");
                    }
                }, () => !this.IsBusy);
            }
        }

        /// <summary>
        /// Text shown for a builder-made alternate rule. Plain text rules give an empty string here
        /// and are shown by the generic field instead.
        /// </summary>
        public string AltGenerationDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AltGeneration))
                {
                    // Only strings containing the builder's root element, either with attributes
                    // or self-closed, are parsed; anything else is treated as a free-text rule.
                    if (AltGeneration.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                            AltGeneration.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                    {
                        try
                        {
                            // CR and LF are stripped before parsing, matching how
                            // AltEditGenerationExpression stores the builder result.
                            var gr = GenerationExpresionRule.FromXml(AltGeneration.Trim().Replace("\r", "").Replace("\n", ""));
                            // Prefers the rule's DisplayName; when that is blank, the expression
                            // text built from the rule is shown instead.
                            if (string.IsNullOrWhiteSpace(gr.DisplayName))
                            {
                                return gr.GetGenerationExpression();
                            }
                            else
                            {

                                return gr.DisplayName;

                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse failure is logged and falls through to the empty string, so
                            // a damaged rule shows as blank rather than raising an error in a
                            // binding.
                            PM.GetLog().Trace(ex, "GenerationDisplay");
                        }
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Always the opposite of AltShowBuilderGenerationRule, so exactly one of the two
        /// alternate-rule editors is visible at a time.
        /// </summary>
        public System.Windows.Visibility AltShowGenricGenerationRule
        {
            get
            {
                if (AltShowBuilderGenerationRule == System.Windows.Visibility.Collapsed)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible only when AltGeneration is non-blank and contains the builder root element. For
        /// example, a rule that starts with "&lt;GenerationExpresionRule " is Visible, while a
        /// plain text rule is Collapsed and the generic editor shows.
        /// </summary>
        public System.Windows.Visibility AltShowBuilderGenerationRule
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AltGeneration))
                {
                    return System.Windows.Visibility.Collapsed;
                }

                if (AltGeneration.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                       AltGeneration.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the expression builder for the alternate rule and writes the result back through
        /// AltGeneration into AltNamePolicy.
        /// </summary>
        public ICommand AltEditGenerationExpression
        {
            get
            {
                return new RCommand(() =>
                {
                    // A free-text rule is not handed to the builder: the builder opens empty
                    // unless the current value already contains the builder root element.
                    bool ossExpr = !string.IsNullOrWhiteSpace(AltGeneration) &&
                                   (AltGeneration.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                                    AltGeneration.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1);

                    var winGenerationExpressionBuilder = new ExpressionBuilderDlg();
                    winGenerationExpressionBuilder.Owner = Hwnd;
                    // Arguments are the owning dialog window, the initial expression, a
                    // comma-separated list of field names offered in the builder, the edited
                    // attribute's name, and an empty final argument.
                    var winGenerationExpressionBuilderVM = new ExpressionBuilderViewModel(
                       winGenerationExpressionBuilder,
                       ossExpr ? AltGeneration : string.Empty,
                        "GivenName,Initials,Surname,Ticket,DisplayName,SamAccountName,UserPrincipalName,Description,FullName,MailPrefix,MailSuffix,UserPrincipalNameSuffix,CreateOption,UserComment,Department,Office,Title,CustomAttr1,CustomAttr2,CustomAttr3,CustomAttr4,CustomAttr5,CustomAttr6,CustomAttr7,CustomAttr8,CustomAttr9,CustomAttr10,CustomAttr11,CustomAttr12,CustomAttr13,CustomAttr14,CustomAttr15,CustomAttr16,CustomAttr17,CustomAttr18,CustomAttr19,CustomAttr20,CyverexAdminUnitName,CyverexInitiator,CyverexShortDate,CyverexMediumDate,CyverexFullDate,CyverexDateTimeShort,CyverexDateTimeMedium,CyverexDateTimeZ",
                        _attrPropDef.Name,
                        string.Empty);

                    winGenerationExpressionBuilder.DataContext = winGenerationExpressionBuilderVM;
                    var res = winGenerationExpressionBuilder.ShowDialog();
                    if (res == true)
                    {
                        // The result is fetched through GetExpressionHolder with "Javascript" as
                        // the argument; a blank result clears the rule.
                        string generation = winGenerationExpressionBuilderVM.GetExpressionHolder("Javascript");
                        if (string.IsNullOrWhiteSpace(generation))
                        {
                            AltGeneration = string.Empty;
                        }
                        else
                        {
                            // Trimming and removing CR and LF keeps the stored value on one line,
                            // in the same form AltGenerationDisplay strips before parsing.
                            AltGeneration = generation.Trim().Replace("\r", "").Replace("\n", "");
                        }
                        // The display and visibility properties are computed and raise no
                        // notifications themselves, so each one is notified here after the rule
                        // changes.
                        Notify(() => AltShowGenricGenerationRule);
                        Notify(() => AltShowBuilderGenerationRule);
                        Notify(() => AltGeneration);
                        Notify(() => AltGenerationDisplay);
                    }
                }, () => true);
            }
        }

        /// <summary>
        /// Same logic as AltGenerationDisplay, applied to the main Generation rule: parse builder
        /// XML and show DisplayName or the expression, or return an empty string for blank,
        /// free-text or unparsable rules.
        /// </summary>
        public string GenerationDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Generation))
                {
                    if (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                            Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                    {
                        try
                        {
                            var gr = GenerationExpresionRule.FromXml(Generation.Trim().Replace("\r", "").Replace("\n", ""));
                            if (string.IsNullOrWhiteSpace(gr.DisplayName))
                            {
                                return gr.GetGenerationExpression();
                            }
                            else
                            {

                                return gr.DisplayName;

                            }
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, "GenerationDisplay");
                        }
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Always the opposite of ShowBuilderGenerationRule, so exactly one editor for the main
        /// rule is visible.
        /// </summary>
        public System.Windows.Visibility ShowGenricGenerationRule
        {
            get
            {
                if (ShowBuilderGenerationRule == System.Windows.Visibility.Collapsed)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible only for a non-blank Generation that contains the builder root element, with
        /// attributes or self-closed.
        /// </summary>
        public System.Windows.Visibility ShowBuilderGenerationRule
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Generation))
                {
                    return System.Windows.Visibility.Collapsed;
                }

                if (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                       Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the builder for the main Generation rule; it mirrors AltEditGenerationExpression
        /// but writes into the Generation auto-property.
        /// </summary>
        public ICommand EditGenerationExpression
        {
            get
            {
                return new RCommand(() =>
                {
                    // A free-text Generation value is not passed to the builder, so the builder
                    // starts empty and saving from it replaces the free text.
                    bool ossExpr = !string.IsNullOrWhiteSpace(Generation) &&
                                   (Generation.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                                    Generation.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1);

                    var winGenerationExpressionBuilder = new ExpressionBuilderDlg();
                    winGenerationExpressionBuilder.Owner = Hwnd;
                    var winGenerationExpressionBuilderVM = new ExpressionBuilderViewModel(
                       winGenerationExpressionBuilder,
                       ossExpr ? Generation : string.Empty,
                        "GivenName,Initials,Surname,Ticket,DisplayName,SamAccountName,UserPrincipalName,Description,FullName,MailPrefix,MailSuffix,UserPrincipalNameSuffix,CreateOption,UserComment,Department,Office,Title,CustomAttr1,CustomAttr2,CustomAttr3,CustomAttr4,CustomAttr5,CustomAttr6,CustomAttr7,CustomAttr8,CustomAttr9,CustomAttr10,CustomAttr11,CustomAttr12,CustomAttr13,CustomAttr14,CustomAttr15,CustomAttr16,CustomAttr17,CustomAttr18,CustomAttr19,CustomAttr20,CyverexAdminUnitName,CyverexInitiator,CyverexShortDate,CyverexMediumDate,CyverexFullDate,CyverexDateTimeShort,CyverexDateTimeMedium,CyverexDateTimeZ",
                        _attrPropDef.Name,
                        string.Empty);

                    winGenerationExpressionBuilder.DataContext = winGenerationExpressionBuilderVM;
                    var res = winGenerationExpressionBuilder.ShowDialog();
                    if (res == true)
                    {
                        // The builder output is normalised the same way as the alternate rule: a
                        // blank result clears Generation, otherwise the value is trimmed and CR
                        // and LF are removed.
                        string generation = winGenerationExpressionBuilderVM.GetExpressionHolder("Javascript");
                        if (string.IsNullOrWhiteSpace(generation))
                        {
                            Generation = string.Empty;
                        }
                        else
                        {
                            Generation = generation.Trim().Replace("\r", "").Replace("\n", "");
                        }
                        // Generation is an auto-property with no notification, so it and the three
                        // values derived from it are notified explicitly.
                        Notify(() => ShowGenricGenerationRule);
                        Notify(() => ShowBuilderGenerationRule);
                        Notify(() => Generation);
                        Notify(() => GenerationDisplay);
                    }
                }, () => true);
            }
        }

        /// <summary>
        /// Both values are raw strings from the stored policy. For the profile, unit and license
        /// attributes they hold Base64 of UTF-8 text that the loaders decode and OkCommand
        /// re-encodes.
        /// </summary>
        public string Default { get; set; }
        public string PossibleValues { get; set; }

        /// <summary>
        /// Only set by FillLicense, which runs for the license options attribute only; CanOkCommand
        /// and OkCommand read it only in that case as well.
        /// </summary>
        public ParameterSetExtViewModel LicenseVariables
        {
            get { return _licenseVariables; }
        }

        /// <summary>
        /// Builds the single license options parameter and seeds it with the decoded
        /// PossibleValues, so the license tree editor opens with the stored selection.
        /// </summary>
        private void FillLicense(AttrPropDef attrPropDef)
        {
            var parameterType = typeof(string);
            var listParamsInfo = new List<ParameterExtViewModel>();
            var listPgParamsInfo2 = new List<ParameterExtViewModel>();

            // The parameter is named LicensePropName, which lets OkCommand find it again by name
            // in the list returned from GetParams.
            var parameterInfo1 = new ParameterExtViewModel(
                new MyCommandParameterInfo(null)
                {
                    Name = LicensePropName,
                    IsMandatory = false,
                    ParameterType = parameterType ?? typeof(string),
                    Attributes = new List<Attribute>().AsReadOnly(),
                    PossibleValues = null,
                    ExtendedPossibleValues = null,
                    SelectAnyPV = false,
                },
                string.Empty,
                new PoShParameter()
                {
                    Label = "License options",
                    ValuePicker = "CheckTreeCtrl,AttrPolicyConfiguration",
                    ValuePickerOptions = "Office365_LicenseDef",
                    Name = LicensePropName,
                    TopLabel = "",
                    BottomLabel = "",
                    GroupName = "",
                    IsGroupExpanded = false,

                },
                false)
            {
                // The window is passed on to the parameter view model, which copies it as it is at
                // the moment FillLicense runs.
                Hwnd = this.Hwnd,
                PossibleValues = null,
                ExtendedPossibleValues = null,
                SelectAnyPV = false,
                DisableQuote = true,
                RefRule = null

            };

            var parameterInfo2 = new ParameterExtViewModel(
                new MyCommandParameterInfo(null)
                {
                    Name = LicensePropName,
                    IsMandatory = false,
                    ParameterType = parameterType ?? typeof(string),
                    Attributes = new List<Attribute>().AsReadOnly(),
                    PossibleValues = null,
                    ExtendedPossibleValues = null,
                    SelectAnyPV = false,
                },
                string.Empty,
                new PoShParameter()
                {
                    Label = "License options",
                    ValuePicker = "CheckTreeCtrl,AttrPolicyConfiguration",
                    ValuePickerOptions = "Office365_LicenseDef",
                    Name = LicensePropName,
                    PossibleValues = null,
                    ExtendedPossibleValues = null,
                    SelectAnyPV = false,
                    TopLabel = "",
                    BottomLabel = "",
                    GroupName = "",
                    IsGroupExpanded = false,

                },
                false)
            {
                Hwnd = this.Hwnd,
                PossibleValues = null,
                ExtendedPossibleValues = null,
                SelectAnyPV = false,
                DisableQuote = true,
                RefRule = null
            };

            // Stored values are read only in edit mode; for a new policy GetData() is null, so the
            // editor starts with an empty value.
            if (attrPropDef != null && attrPropDef.GetData() != null && attrPropDef.GetData().PolicyDetails != null)
            {
                var curVal = string.Empty;
                if (!string.IsNullOrWhiteSpace(PossibleValues))
                {
                    try
                    {
                        // PossibleValues is Base64 of UTF-8 text; a value that is not valid Base64
                        // is silently ignored and leaves the initial value empty.
                        byte[] data = System.Convert.FromBase64String(PossibleValues);
                        curVal = new UTF8Encoding().GetString(data);
                    }
                    catch
                    {
                    }
                }

                // Both parameter objects get the same decoded initial value.
                parameterInfo1.InitValue = curVal;
                parameterInfo2.InitValue = curVal;


            }
            listParamsInfo.Add(parameterInfo1);
            listPgParamsInfo2.Add(parameterInfo2);

            // Only listParamsInfo goes into the parameter set that the view binds to through
            // LicenseVariables.
            _licenseVariables = new ParameterSetExtViewModel(String.Empty, listParamsInfo);
            // Clearing the snapshot makes CanOkCommand take a fresh baseline on its first call, so
            // OK stays disabled until the license parameters differ from that baseline.
            _initialLicenseVariables = null;
            Notify("");
        }

        /// <summary>
        /// Loads every license profile as id mapped to name and description on a task, then on the
        /// captured synchronization context rebuilds ProfileItems and DefaultLicenseProfile from
        /// the decoded stored values. The dictionary supplies names for the stored ids and feeds
        /// the profile pickers.
        /// </summary>
        private void FillProfiles(AttrPropDef attrPropDef)
        {
            // A new, empty dictionary is made before the task starts, so the pickers get an empty
            // map rather than null if loading fails.
            _dicAllProfiles = new Dictionary<string, KeyValuePair<string, string>>();
            string errorMessage = string.Empty;
            // errorMessage is shared by the task and its continuation; the continuation runs after
            // the task ends whether or not it failed, and reports any message.
            Task.Factory.StartNew(() =>
            {
                // IsBusy stays true until the continuation clears it, which disables the profile
                // commands and makes CanOkCommand return false for this attribute.
                IsBusy = true;

                try
                {
                    // Profile ids are keyed by Id.ToString(), so the stored JSON ids must use the
                    // same text form to be found.
                    List<Cyverex.PolicyManager.Common.LicenseProfiles.LicenseProfileData> profiles = _parentVm.CommunicationManager.GetLicenseProfiles();
                    if (profiles != null && profiles.Count > 0)
                    {
                        foreach (var x in profiles)
                        {
                            _dicAllProfiles[x.Id.ToString()] = new KeyValuePair<string, string>(x.Name, x.Description);
                        }
                    }
                }
                catch (Exception exx)
                {
                    // A message containing "net.tcp:" is replaced with a fixed text about
                    // permissions or the administration service; any other exception message is
                    // shown as it is, shortened by LimitText.
                    if (!string.IsNullOrWhiteSpace(exx.Message) && exx.Message.Contains("net.tcp:"))
                    {
                        errorMessage = "You do not have the necessary permissions to access the web console or there is a problem with the administration service.";
                    }
                    else
                    {
                        errorMessage = exx.Message;
                    }
                }
            }).ContinueWith(x =>
            {
                // The continuation was scheduled with
                // TaskScheduler.FromCurrentSynchronizationContext, captured when FillProfiles was
                // called, so these UI updates run on the constructor's context.
                IsBusy = false;
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error,
                                                            Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                                                            CommunicationMgr.LimitText(errorMessage));
                }
                // The list and selection are reset before refilling, so each run replaces the
                // content instead of appending to it.
                ProfileItems.Clear();
                ProfileSelectedItem = null;

                // PossibleValues decodes to a JSON array of profile ids, and Default decodes to
                // one JSON-serialised LicenseProfItem; invalid Base64 in either one leaves that
                // value empty.
                string curValue = string.Empty;
                string curDeafultValue = string.Empty;
                if (attrPropDef != null && attrPropDef.GetData() != null && attrPropDef.GetData().PolicyDetails != null)
                {
                    if (!string.IsNullOrWhiteSpace(PossibleValues))
                    {
                        try
                        {
                            byte[] data = System.Convert.FromBase64String(PossibleValues);
                            curValue = new UTF8Encoding().GetString(data);
                        }
                        catch
                        {
                        }
                    }


                    if (!string.IsNullOrWhiteSpace(Default))
                    {
                        try
                        {
                            byte[] data = System.Convert.FromBase64String(Default);
                            curDeafultValue = new UTF8Encoding().GetString(data);
                        }
                        catch
                        {
                        }
                    }

                }

                // Each stored id becomes one list item even when the server no longer knows it.
                // For example, a stored id "p1" missing from the dictionary is listed with Name
                // "p1" and an empty Description.
                if (!string.IsNullOrWhiteSpace(curValue))
                {
                    var values = JsonConvert.DeserializeObject<List<string>>(curValue);
                    if (values != null && values.Count > 0)
                    {
                        foreach (var val in values)
                        {
                            string name = val;
                            string description = string.Empty;
                            if (_dicAllProfiles.ContainsKey(val))
                            {
                                name = _dicAllProfiles[val].Key;
                                description = _dicAllProfiles[val].Value;
                            }

                            ProfileItems.Add(new LicenseProfItem()
                            {
                                Id = val,
                                Name = name,
                                Description = description
                            });
                        }
                    }
                }

                // The default profile is rebuilt from the stored object; current server names
                // replace the stored ones when the id is still known, and otherwise the stored
                // name and description are kept.
                if (!string.IsNullOrWhiteSpace(curDeafultValue))
                {
                    var val = JsonConvert.DeserializeObject<LicenseProfItem>(curDeafultValue);
                    if (val != null && !string.IsNullOrWhiteSpace(val.Id))
                    {
                        string id = val.Id;
                        string name = val.Name;
                        string description = val.Description;
                        if (_dicAllProfiles.ContainsKey(id))
                        {
                            name = _dicAllProfiles[id].Key;
                            description = _dicAllProfiles[id].Value;
                        }

                        DefaultLicenseProfile = new LicenseProfItem()
                        {
                            Id = id,
                            Name = name,
                            Description = description
                        };
                        Notify(() => DefaultProfile);
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            // This notification runs immediately, before the task has finished; the continuation
            // updates the list and the default profile afterwards.
            Notify("");
        }

        /// <summary>
        /// Fetches every Azure admin unit by running a reusable action rule on a task, then on the
        /// captured context rebuilds AzureAUItems from the stored ids in PossibleValues. Id mapped
        /// to name and description are kept in _dicAllAUs for naming and for the AddAU picker.
        /// </summary>
        private void FillAzureAU(AttrPropDef attrPropDef)
        {
            _dicAllAUs = new Dictionary<string, KeyValuePair<string, string>>();
            string errorMessage = string.Empty;
            // The task and its continuation share errorMessage; the continuation always runs and
            // shows the last message that was set.
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                List<ExtSetVal> actionParameters = new List<ExtSetVal>();
                // The action parameter ExecuteActionID set to GetAdminUnits selects which
                // operation the shared action rule performs.
                actionParameters.Add(new ExtSetVal() { Id = "ExecuteActionID", Val = "GetAdminUnits" });

               

                try
                {
                    // Run with the AdminExecute and UserRun flags and the tag "Execute"; the
                    // answer carries a status, a message and JSON result data.
                    WebCommandResults webRes = _parentVm.CommunicationManager.RunReusableActionRule(SharedGuids.Office365UseDetails,
                        actionParameters, new RuleExecutionContext()
                        {
                            Flags = ExecutionFlagsEnum.AdminExecute | ExecutionFlagsEnum.UserRun,
                            Tag = "Execute"
                        });
                    // An error status is reported only when it comes with a non-blank message; an
                    // error without a message falls through and the code still tries to parse
                    // JsonResultData.
                    if (webRes.OperationStatus.HasFlag(OperationStatusEnum.Error) && !string.IsNullOrWhiteSpace(webRes.Message))
                    {
                        errorMessage = webRes.Message;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(webRes.JsonResultData))
                        {
                            // The result is a list of response items; each successful item
                            // contributes its admin units, and each failed item overwrites
                            // errorMessage, so with several failures only the last message is
                            // shown.
                            List<ResposeItem> item = JsonConvert.DeserializeObject<List<ResposeItem>>(webRes.JsonResultData);
                            if (item != null)
                            {
                                foreach (var itm in item)
                                {
                                    if (itm.IsSuccess == true)
                                    {
                                        // The whole unit list of an item is skipped if its first
                                        // entry is null; otherwise null entries are skipped one by
                                        // one, and a repeated Id keeps the last name and
                                        // description.
                                        if (itm.AllAdminUnits != null && itm.AllAdminUnits.Count > 0 && itm.AllAdminUnits[0] != null)
                                        {
                                            foreach (var x in itm.AllAdminUnits)
                                            {
                                                if (x != null)
                                                {
                                                    _dicAllAUs[x.Id] = new KeyValuePair<string, string>(x.DisplayName, x.Description);
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        errorMessage = itm.ErrorMessage;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    if (!string.IsNullOrWhiteSpace(exx.Message) && exx.Message.Contains("net.tcp:"))
                    {
                        errorMessage = "You do not have the necessary permissions to access the web console or there is a problem with the administration service.";
                    }
                    else
                    {
                        errorMessage = exx.Message;
                    }
                }
            }).ContinueWith(x =>
            {
                // Runs on the context captured by FromCurrentSynchronizationContext when
                // FillAzureAU was called, so IsBusy, the message box and the collection change
                // happen there.
                IsBusy = false;
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error,
                                                            Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                                                            CommunicationMgr.LimitText(errorMessage));
                }
                // AzureAUItems is cleared and rebuilt from the stored ids, so it reflects the
                // stored policy and not earlier edits.
                AzureAUItems.Clear();

                string curValue = string.Empty;
                if (attrPropDef != null && attrPropDef.GetData() != null && attrPropDef.GetData().PolicyDetails != null)
                {
                    if (!string.IsNullOrWhiteSpace(PossibleValues))
                    {
                        try
                        {
                            byte[] data = System.Convert.FromBase64String(PossibleValues);
                            curValue = new UTF8Encoding().GetString(data);
                        }
                        catch
                        {
                        }
                    }
                }

                // PossibleValues decodes to a JSON array of unit ids. An unknown id is still
                // listed, using the id as its name and an empty description.
                if (!string.IsNullOrWhiteSpace(curValue))
                {
                    var values = JsonConvert.DeserializeObject<List<string>>(curValue);
                    if (values != null && values.Count > 0)
                    {
                        foreach (var val in values)
                        {
                            string name = val;
                            string description = string.Empty;
                            if (_dicAllAUs.ContainsKey(val))
                            {
                                name = _dicAllAUs[val].Key;
                                description = _dicAllAUs[val].Value;
                            }

                            AzureAUItems.Add(new AzureAUItem()
                            {
                                Id = val,
                                Name = name,
                                Description = description
                            });
                        }
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            // Sent right away, before the loading task completes; the continuation fills the list
            // afterwards.
            Notify("");
        }

        /// <summary>
        /// Flags that enable groups of controls in the view; this class only sets
        /// EnableBasicPolicyControls, to true in the constructor.
        /// </summary>
        public bool EnableBasicPolicyControls { get; set; }
        public bool EnablePolicyControls { get; set; }
        public bool EnablePolicyControlsPV { get; set; }
        public bool EnablePolicyControlsPVDefault { get; set; }

        /// <summary>
        /// When set to non-blank text, this replaces the default "Is Hidden" label returned by
        /// HiddenCheckboxName.
        /// </summary>
        public string IsHiddenNameOverride { get; set; }
        public string HiddenCheckboxName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(IsHiddenNameOverride))
                {
                    return IsHiddenNameOverride;
                }
                return "Is Hidden";
            }
        }


        /// <summary>
        /// Set only by RemoveCommand. Since OK and Remove both close with DialogResult true, this
        /// flag is what tells the two outcomes apart.
        /// </summary>
        public bool DoClearPolicy { get; set; }

        /// <summary>
        /// Dialog title built from the attribute name; empty if no attribute definition is held.
        /// </summary>
        public string Caption
        {
            get
            {
                if (_attrPropDef != null)
                {
                    return string.Format("Attribute Policy Setting for '{0}'", _attrPropDef.Name);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The dialog window. It is used as the owner of nested dialogs, and OkCommand and
        /// RemoveCommand set its DialogResult and close it.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Attribute ids compared with AttrPropDef.Id to choose the special editors: license
        /// options, license profiles, and single or multiple Azure admin units.
        /// </summary>
        public const string LicenseProfilesPropName = "LicenseProfiles";
        public const string LicensePropName = "LicenseOptions";
        public const string PasswordPropName = "Password";

        /// <summary>
        /// The suffix id hides the Required and Read-only options through RequiredVisibility and
        /// IsReadonlyVisibility.
        /// </summary>
        public const string proxyAddressesData_AllowedTypesPropName = "proxyAddressesData_AllowedTypes";
        public const string proxyAddressesData_SuffixPropName = "proxyAddressesData_Suffix";
        public const string AzureAUPropName = "AzureAdminUnit";
        public const string AzureAUsPropName = "AzureAdminUnits";


        /// <summary>
        /// The license options parameter set created by FillLicense; null for every other
        /// attribute.
        /// </summary>
        protected ParameterSetExtViewModel _licenseVariables;
        /// <summary>
        /// Baseline taken by CanOkCommand on its first call; comparing against it keeps OK disabled
        /// until the license selection changes.
        /// </summary>
        protected List<CmdLetParamsInfo> _initialLicenseVariables;

        protected List<PoShSetting> _listLicenseDef = new List<PoShSetting>();
        /// <summary>
        /// Id mapped to a (name, description) pair; filled by the loaders on a task and read in
        /// their continuations and by the pickers.
        /// </summary>
        private Dictionary<string, KeyValuePair<string, string>> _dicAllProfiles;
        private Dictionary<string, KeyValuePair<string, string>> _dicAllAUs;
        /// <summary>
        /// True when the attribute already had a stored policy; CanRemoveCommand allows removal
        /// only in that case.
        /// </summary>
        protected bool _editmode;
        protected AttrPropDef _attrPropDef;


        /// <summary>
        /// Owner view model; it supplies the CommunicationManager used by the loaders and is passed
        /// on to the picker dialogs.
        /// </summary>
        protected ConfigWindowViewModel _parentVm;


        /// <summary>
        /// The visibility flags are decided first, then stored details are copied into the Has and
        /// value pairs, and only after that do the loaders run, because they decode the
        /// PossibleValues and Default values copied here.
        /// </summary>
        public AttributePolicySettingsViewModel(AttrPropDef attrPropDef, Window hwnd, ConfigWindowViewModel parentVm, bool showAzurePikerSelectorWithAllOption)
        {
            this.EnableBasicPolicyControls = true;
            this.ShowAzurePikerSelectorWithAllOption = showAzurePikerSelectorWithAllOption;
            _showAlternativeGeneration = false;
            _showPrefixValidation = false;
            // Prefix validation is offered only for the two UPN ids; the alternate-generation
            // check that follows uses attrPropDef.Id without a null check.
            if (attrPropDef != null)
            {
                if (attrPropDef.Id == "UserPrincipalName" || attrPropDef.Id == "UserPrincipalNamePrefix")
                {
                    _showPrefixValidation = true;
                }
            }
            // For the listed naming attributes, the alternate policy starts as not set until a
            // stored policy is found.
            if (AltNamingProperties.Contains(attrPropDef.Id))
            {
                _showAlternativeGeneration = true;
                HasAltGenerationValue = false;
            }

            _parentVm = parentVm;
            this.Hwnd = hwnd;
            _editmode = false;
            _attrPropDef = attrPropDef;


            // GetData() returning null means the attribute has no policy yet: _editmode stays
            // false and every Has flag keeps its default of false.
            var attrPolicyInfo = attrPropDef.GetData();
            if (attrPolicyInfo == null)
            {
                attrPolicyInfo = new AttributePolicyInfo()
                {
                    PropertyId = _attrPropDef.Id,
                    AttributeSecurity = null,
                    PolicyDetails = new AttributePolicyDetails()
                };
            }
            else
            {
                // Nullable booleans from storage become plain flags, so null and false both give
                // an unchecked box.
                _editmode = true;
                IsRequired = attrPolicyInfo.PolicyDetails.IsRequired == true;
                IsReadOnly = attrPolicyInfo.PolicyDetails.IsReadOnly == true;
                IsHidden = attrPolicyInfo.PolicyDetails.IsHidden == true;

                // Stored alternate policy XML is loaded only for attributes that show the
                // alternate section; a blank value gives the default policy with
                // HasAltGenerationValue false.
                if (_showAlternativeGeneration)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(attrPolicyInfo.PolicyDetails.AltGenerationPolicy))
                        {
                            this.AltNamePolicy = AlternateNamePolicy.FromXml(attrPolicyInfo.PolicyDetails.AltGenerationPolicy);
                            HasAltGenerationValue = true;
                        }
                        else
                        {
                            this.AltNamePolicy = AlternateNamePolicy.GetDefault();
                            HasAltGenerationValue = false;
                        }

                    }
                    catch (Exception ex)
                    {
                        // If parsing throws, the error is logged and AltNamePolicy keeps its
                        // previous value, null at construction, which EnsureAltNamePolicy later
                        // replaces with the default.
                        PM.GetLog().Trace(ex, "AttributePolicySettingsViewModel>>");
                    }
                }

                // Each setting is switched on by the presence of its stored value; for strings a
                // non-null but empty value still sets the flag.
                if (attrPolicyInfo.PolicyDetails.MinValue.HasValue)
                {
                    HasMinValue = true;
                    MinValue = attrPolicyInfo.PolicyDetails.MinValue.Value;
                }
                if (attrPolicyInfo.PolicyDetails.MaxValue.HasValue)
                {
                    HasMaxValue = true;
                    MaxValue = attrPolicyInfo.PolicyDetails.MaxValue.Value;
                }
                if (attrPolicyInfo.PolicyDetails.Mask != null)
                {
                    HasMask = true;
                    Mask = attrPolicyInfo.PolicyDetails.Mask;
                    MaskError = attrPolicyInfo.PolicyDetails.MaskError;
                }
                if (attrPolicyInfo.PolicyDetails.ProhibitChars != null)
                {
                    HasProhibitedValue = true;
                    ProhibitedChars = attrPolicyInfo.PolicyDetails.ProhibitChars;
                }
                if (attrPolicyInfo.PolicyDetails.DefaultValue != null)
                {
                    HasDefaultValue = true;
                    Default = attrPolicyInfo.PolicyDetails.DefaultValue;
                }
                // AllowManual is read only when possible values are stored, and
                // GetAttributePolicyDetails writes it back only under the same condition.
                if (attrPolicyInfo.PolicyDetails.PossibleValues != null)
                {
                    AllowManual = attrPolicyInfo.PolicyDetails.AllowManual == true;
                    HasPossValue = true;
                    PossibleValues = attrPolicyInfo.PolicyDetails.PossibleValues;
                }
                if (attrPolicyInfo.PolicyDetails.Generation != null)
                {
                    HasGenerationValue = true;
                    Generation = attrPolicyInfo.PolicyDetails.Generation;
                }
                if (attrPolicyInfo.PolicyDetails.OvrLabel != null)
                {
                    HasAltLablel = true;
                    AltLablel = attrPolicyInfo.PolicyDetails.OvrLabel;
                }
            }

            // Extra loaders are chosen by attribute id. The Azure unit loader also runs for any
            // attribute when ShowAzurePikerSelectorWithAllOption is set, so a single dialog may
            // run both the unit and the profile loaders.
            if (attrPropDef.Id == LicensePropName)
            { FillLicense(attrPropDef); }

            if (attrPropDef.Id == AzureAUPropName || attrPropDef.Id == AzureAUsPropName || this.ShowAzurePikerSelectorWithAllOption == true)
            { FillAzureAU(attrPropDef); }

            if (attrPropDef.Id == LicenseProfilesPropName)
            { FillProfiles(attrPropDef); }
        }



        /// <summary>
        /// Turns the dialog state into an AttributePolicyDetails. Unset or blank settings become
        /// null instead of false or empty, and string values are trimmed.
        /// </summary>
        public virtual AttributePolicyDetails GetAttributePolicyDetails()
        {
            var res = new AttributePolicyDetails();
            // false is stored as null, so only settings that are switched on appear in the result.
            res.IsRequired = this.IsRequired == true ? true : (bool?)null;
            res.IsHidden = this.IsHidden == true ? true : (bool?)null;
            res.IsReadOnly = this.IsReadOnly == true ? true : (bool?)null;
            // AllowManual needs possible values to be switched on and non-blank, as well as the
            // checkbox itself; otherwise it is null.
            res.AllowManual = HasPossValue && !string.IsNullOrWhiteSpace(this.PossibleValues) && this.AllowManual == true ? true : (bool?)null;

            res.MinValue = HasMinValue ? MinValue : (int?)null;
            res.MaxValue = HasMaxValue ? MaxValue : (int?)null;
            res.Mask = HasMask == true && !string.IsNullOrWhiteSpace(Mask) ? Mask.Trim() : null;
            // A mask with no error text gets a fixed default message. For example, HasMask true
            // with a blank MaskError gives "<The special format required>", while HasMask false
            // gives null.
            res.MaskError = HasMask == true && !string.IsNullOrWhiteSpace(MaskError) ? MaskError.Trim() : (HasMask == true ? "<The special format required>" : null);
            res.ProhibitChars = HasProhibitedValue == true && !string.IsNullOrWhiteSpace(ProhibitedChars) ? ProhibitedChars.Trim() : null;
            res.DefaultValue = HasDefaultValue == true && !string.IsNullOrWhiteSpace(Default) ? Default.Trim() : null;
            res.PossibleValues = HasPossValue == true && !string.IsNullOrWhiteSpace(PossibleValues) ? PossibleValues.Trim() : null;
            res.Generation = HasGenerationValue == true && !string.IsNullOrWhiteSpace(Generation) ? Generation.Trim() : null;
            res.OvrLabel = HasAltLablel == true && !string.IsNullOrWhiteSpace(AltLablel) ? AltLablel.Trim() : null;
            // The alternate policy is written only for naming attributes whose
            // HasAltGenerationValue is set; in every other case it stays null.
            res.AltGenerationPolicy = null;
            if (_showAlternativeGeneration == true)
            {
                if (!HasAltGenerationValue)
                {
                    res.AltGenerationPolicy = null;
                }
                else
                {
                    // The whole AltNamePolicy is serialised, including the counter format, prefix
                    // validation, contacts and conflict mode that the wrapper properties edit.
                    res.AltGenerationPolicy = this.AltNamePolicy.ToXml();
                }
            }
            return res;
        }

        /// <summary>
        /// Compares two parameter lists by their serialised text with an ordinal comparison. A null
        /// on either side counts as equal, which keeps OK disabled.
        /// </summary>
        protected bool SettingsAreEqual(List<CmdLetParamsInfo> rule1, List<CmdLetParamsInfo> rule2)
        {
            if (rule1 == null || rule2 == null)
            {
                return true;
            }
            var j1 = ObjectCopier.Serialize(rule1);
            var j2 = ObjectCopier.Serialize(rule2);
            return String.Compare(j1, j2, StringComparison.Ordinal) == 0;
        }


        /// <summary>
        /// Decides whether OK is enabled. The license, Azure unit and profile attributes each
        /// return early with their own rules, so the general field checks at the end apply only to
        /// other attributes.
        /// </summary>
        public bool CanOkCommand()
        {
            // For license options, OK depends only on whether the parameters differ from the
            // baseline taken on the first call.
            if (_attrPropDef.Id == LicensePropName)
            {
                List<CmdLetParamsInfo> parameterSetParams;

                parameterSetParams = _licenseVariables.GetParams(true);

                // The first call records the baseline, so the comparison that follows returns
                // equal and OK starts disabled.
                if (_initialLicenseVariables == null)
                {
                    _initialLicenseVariables = _licenseVariables.GetParams(true);
                }

                return !SettingsAreEqual(_initialLicenseVariables, parameterSetParams);
            }



            // For admin units, a checked alternate label needs text and checked possible values
            // need at least one unit; otherwise OK waits until loading has finished.
            if (_attrPropDef.Id == AzureAUPropName || _attrPropDef.Id == AzureAUsPropName || ShowAzurePikerSelectorWithAllOption == true)
            {


                if ((HasAltLablel && string.IsNullOrWhiteSpace(AltLablel)) ||
                    (HasPossValue == true && (this.AzureAUItems == null || this.AzureAUItems.Count == 0))
                    )
                {
                    return false;
                }
                return !IsBusy;
            }

            // For license profiles, the same label and list rules apply, and a checked default
            // also needs DefaultLicenseProfile to be set.
            if (_attrPropDef.Id == LicenseProfilesPropName)
            {
                if ((HasAltLablel && string.IsNullOrWhiteSpace(AltLablel)) ||
                    (HasPossValue == true && (this.ProfileItems == null || this.ProfileItems.Count == 0)) ||
                    (HasDefaultValue == true && this.DefaultLicenseProfile == null)
                    )
                {
                    return false;
                }
                return !IsBusy;
            }

            // Any mode that tries the alternate rule needs a non-blank alternate rule; the
            // counter-only and stop-and-notify modes do not.
            if (_showAlternativeGeneration == true && HasAltGenerationValue == true)
            {
                if (ConflictResolution == ConflictResolutionMode.TryAlternativeAndSuffixWithCounter || ConflictResolution == ConflictResolutionMode.TryAlternativeStopAndNotify)
                {
                    if (string.IsNullOrWhiteSpace(AltGeneration))
                    {
                        return false;
                    }
                }
            }


            // Every setting that is switched on needs a usable value. For example, HasMinValue
            // true with MinValue 0 returns false, while MinValue 3 passes this test.
            if ((HasMinValue == true && (MinValue == null || MinValue <= 0)) ||
                  (HasMaxValue == true && (MaxValue == null || MaxValue <= 0)) ||
                  (HasMask == true && string.IsNullOrWhiteSpace(Mask)) ||
                  (HasGenerationValue == true && string.IsNullOrWhiteSpace(Generation)) ||
                  (HasProhibitedValue == true && string.IsNullOrWhiteSpace(ProhibitedChars)) ||
                  (HasDefaultValue == true && string.IsNullOrWhiteSpace(Default)) ||
                  (HasPossValue == true && string.IsNullOrWhiteSpace(PossibleValues)) ||
                  (HasAltLablel == true && string.IsNullOrWhiteSpace(AltLablel))
                  )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Before closing, OkCommand re-encodes the special editors' state into PossibleValues and
        /// Default, so GetAttributePolicyDetails reads the values as edited.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // The license value is taken from the parameter named LicensePropName and
                    // stored as Base64 of its UTF-8 text; this also switches HasPossValue on.
                    if (_attrPropDef.Id == LicensePropName)
                    {
                        var res = _licenseVariables.GetParams(false);
                        if (res != null)
                        {
                            // If the parameter is absent from GetParams(false), PossibleValues
                            // keeps what it held before.
                            var option = res.Find(p => p.ParamName == LicensePropName);
                            if (option != null)
                            {
                                HasPossValue = true;
                                byte[] data = new UTF8Encoding().GetBytes(option.Value);
                                PossibleValues = System.Convert.ToBase64String(data);

                            }
                        }
                    }

                    // Unit ids are written only when HasPossValue is set and the list is not
                    // empty; for example, ids "a" and "b" are stored as Base64 of ["a","b"].
                    if (_attrPropDef.Id == AzureAUPropName || _attrPropDef.Id == AzureAUsPropName || this.ShowAzurePikerSelectorWithAllOption == true)
                    {
                        if (this.AzureAUItems != null && this.AzureAUItems.Count > 0 && HasPossValue == true)
                        {
                            var json = JsonConvert.SerializeObject(this.AzureAUItems.Select(z => z.Id).ToList());
                            HasPossValue = true;
                            byte[] data = new UTF8Encoding().GetBytes(json);
                            PossibleValues = System.Convert.ToBase64String(data);

                        }
                    }

                    if (_attrPropDef.Id == LicenseProfilesPropName)
                    {
                        if (this.ProfileItems != null && this.ProfileItems.Count > 0 && HasPossValue == true)
                        {
                            var json = JsonConvert.SerializeObject(this.ProfileItems.Select(z => z.Id).ToList());
                            HasPossValue = true;
                            byte[] data = new UTF8Encoding().GetBytes(json);
                            PossibleValues = System.Convert.ToBase64String(data);

                        }

                        // The default profile is stored as Base64 of the JSON form of the whole
                        // LicenseProfItem, which FillProfiles decodes on the next load.
                        if (this.DefaultLicenseProfile != null && HasDefaultValue == true)
                        {
                            var json = JsonConvert.SerializeObject(this.DefaultLicenseProfile);
                            HasDefaultValue = true;
                            byte[] data = new UTF8Encoding().GetBytes(json);
                            Default = System.Convert.ToBase64String(data);

                        }
                    }


                    // DialogResult is set before Close so that the caller's ShowDialog returns
                    // true.
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }, CanOkCommand);
            }
        }



        /// <summary>
        /// Removal needs an existing policy; for the Azure unit attributes it also waits until
        /// loading has finished.
        /// </summary>
        public bool CanRemoveCommand()
        {
            if (_attrPropDef.Id == AzureAUPropName || _attrPropDef.Id == AzureAUsPropName || ShowAzurePikerSelectorWithAllOption == true)
            {
                return (!IsBusy && _editmode == true);
            }

            return _editmode == true;
        }

        /// <summary>
        /// Closes with DialogResult true and DoClearPolicy set, leaving all other settings as they
        /// are.
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.DoClearPolicy = true;
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }, CanRemoveCommand);
            }
        }



        /// <summary>
        /// The row selected in the unit list; RemoveAU removes it and is enabled only while it is
        /// set.
        /// </summary>
        private AzureAUItem _azureAUSelectedItem;
        public AzureAUItem AzureAUSelectedItem
        {
            get
            {
                return _azureAUSelectedItem;
            }
            set
            {
                _azureAUSelectedItem = value;
                Notify(() => AzureAUSelectedItem);
            }
        }
        /// <summary>
        /// The row selected in the profile list; FillProfiles resets it to null whenever the list
        /// is rebuilt.
        /// </summary>
        private LicenseProfItem _profileSelectedItem;
        public LicenseProfItem ProfileSelectedItem
        {
            get
            {
                return _profileSelectedItem;
            }
            set
            {
                _profileSelectedItem = value;
                Notify(() => ProfileSelectedItem);
            }
        }


        /// <summary>
        /// Set true inside the loader tasks and false in their continuations; several commands and
        /// CanOkCommand check it to block actions while data is loading.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }

        /// <summary>
        /// Removes the selected profile from the list; OkCommand stores the new list only when
        /// possible values are switched on.
        /// </summary>
        public ICommand RemoveProfile
        {
            get
            {
                return new RCommand(() =>
                {
                    if (this.ProfileSelectedItem != null)
                    {
                        ProfileItems.Remove(this.ProfileSelectedItem);
                    }
                    Notify("");
                }, () => !IsBusy && this.ProfileSelectedItem != null);
            }
        }


        /// <summary>
        /// Opens the profile picker with the ids already in the list, then adds each selected
        /// profile that is not yet present, so the list never holds an id twice.
        /// </summary>
        public ICommand AddProfile
        {
            get
            {
                return new RCommand(() =>
                {
                    // The current ids are passed to the picker as its list of current values.
                    List<string> curValues = this.ProfileItems.Select(z => z.Id).ToList();
                    SelectLicnseProfilesView view = new SelectLicnseProfilesView();
                    SelectLicnseProfilesVM vm = new SelectLicnseProfilesVM(_parentVm, _dicAllProfiles, curValues, false);
                    vm.Hwnd = view;
                    view.DataContext = vm;
                    view.Owner = Hwnd;
                    var result = view.ShowDialog();
                    if (result == true)
                    {
                        foreach (var item in vm.ProfileItems.Where(z => z.IsSelected == true).ToList())
                        {
                            // Ids already in the list are skipped, and a new item is added with
                            // the name and description shown in the picker.
                            if (!this.ProfileItems.Any(x => x.Id == item.Id))
                            {
                                this.ProfileItems.Add(new LicenseProfItem()
                                {
                                    Id = item.Id,
                                    Name = item.Name,
                                    Description = item.Description
                                });
                            }
                        }
                        Notify("");
                    }

                }, () => !IsBusy);
            }
        }

        /// <summary>
        /// Removes the selected admin unit; the change is kept only if OK is pressed afterwards.
        /// </summary>
        public ICommand RemoveAU
        {
            get
            {
                return new RCommand(() =>
                {
                    if (this.AzureAUSelectedItem != null)
                    {
                        AzureAUItems.Remove(this.AzureAUSelectedItem);
                    }
                    Notify("");
                }, () => !IsBusy && this.AzureAUSelectedItem != null);
            }
        }

        /// <summary>
        /// Opens the admin unit picker with the loaded unit dictionary and the ids already present,
        /// then adds each selected unit whose id is not in the list yet.
        /// </summary>
        public ICommand AddAU
        {
            get
            {
                return new RCommand(() =>
                {
                    List<string> curValues = this.AzureAUItems.Select(z => z.Id).ToList();
                    SelectManageAzureAdminUnitsView view = new SelectManageAzureAdminUnitsView();
                    SelectAzureAdminUnitsVM vm = new SelectAzureAdminUnitsVM(_parentVm, _dicAllAUs, curValues);
                    vm.Hwnd = view;
                    view.DataContext = vm;
                    view.Owner = Hwnd;
                    var result = view.ShowDialog();
                    if (result == true)
                    {

                        // The selection is copied with ToList before the loop adds items to
                        // AzureAUItems.
                        foreach (var item in vm.AUItems.Where(z => z.IsSelected == true).ToList())
                        {
                            if (!this.AzureAUItems.Any(x => x.Id == item.Id))
                            {
                                this.AzureAUItems.Add(new AzureAUItem()
                                {
                                    Id = item.Id,
                                    Name = item.Name,
                                    Description = item.Description
                                });
                            }
                        }
                        Notify("");
                    }

                }, () => !IsBusy);
            }
        }

        /// <summary>
        /// When true, the Azure unit loader, the unit validation and the unit encoding run for any
        /// attribute, not only for the two admin unit ids.
        /// </summary>
        public bool ShowAzurePikerSelectorWithAllOption { get; set; }

        /// <summary>
        /// Hides the Required option for the proxy address suffix attribute; every other attribute
        /// shows it.
        /// </summary>
        public System.Windows.Visibility RequiredVisibility
        {
            get
            {
                if (_attrPropDef != null)
                {
                    if (_attrPropDef.Id == proxyAddressesData_SuffixPropName)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the Read-only option for the proxy address suffix attribute, using the same rule
        /// as RequiredVisibility.
        /// </summary>
        public System.Windows.Visibility IsReadonlyVisibility
        {
            get
            {
                if (_attrPropDef != null)
                {
                    if (_attrPropDef.Id == proxyAddressesData_SuffixPropName)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// The Is Hidden option is always visible; only its label changes, through
        /// HiddenCheckboxName.
        /// </summary>
        public System.Windows.Visibility IsHiddenVisibility
        {
            get
            {
                return System.Windows.Visibility.Visible;
            }
        }
    }
}
