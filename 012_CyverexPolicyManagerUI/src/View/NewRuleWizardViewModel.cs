/*
 * A multi-page WPF dialog view model that walks the user from choosing platforms or categories, to
 * objects, to one template rule, then to an output rule and a label, and finally closes its window
 * with DialogResult true. The constructor pulls policy rules once through the parent view model's
 * CommunicationManager and drops invisible ones, rules from switched-off modules, pre-configured
 * WebAdmin rules and deprecated rules. Normal rules fill Rules and Output rules fill
 * AfterTemplatesList. The integer _wizardStep selects the visible page, gates the Next button
 * through NextCommandAvaliable and decides what NextCommand does before it advances. The public
 * properties filled along the way, such as SelectedRuleId, AfterRuleId, RuleName and ResultLabel,
 * hold the outcome once the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

// ReSharper disable RedundantOverridenMember
// ReSharper disable RedundantNameQualifier
// ReSharper disable MergeSequentialChecksWhereAppropriate
// ReSharper disable InconsistentlySynchronizedField
// ReSharper disable RedundantIfElseBlock

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Passes itself as the helper to the ActionListModelUniv built in
    /// RelatedRulesToRunActionsList, answering through GetVmBase and Update.
    /// </summary>
    public class NewRuleWizardViewModel : VMBase, IActionListModelHelper
    {
        /// <summary>
        /// Supplies the CommunicationManager used for module status, rules and settings, and is
        /// handed on to the action list model.
        /// </summary>
        private ConfigWindowViewModel _parentVM;

        /// <summary>
        /// Current page index from 0 to 4: 0 platforms or categories, 1 objects, 2 template rule, 3
        /// the page shown by Page5Visibility, 4 the page shown by Page4Visibility, where Next
        /// becomes Finish.
        /// </summary>
        private int _wizardStep;
        /// <summary>
        /// Set to the step being left on every move through NextCommand, BackCommand,
        /// ShowAllTemplates or SilentMove.
        /// </summary>
        private int _wizardPreviousStep;

        /// <summary>
        /// Every policy rule fetched in the constructor; FullObjectsCollection scans it again each
        /// time the objects page is rebuilt.
        /// </summary>
        private List<PolicyRule> _sourceRules;
        /// <summary>
        /// Id of an Output rule that the constructor never adds to AfterTemplatesList.
        /// </summary>
        public static Guid _excludeObsoleteCSVOut = new Guid("7c42cfb5-3d9d-4b8e-ae7e-8db7f62b1a5f");

        private RulesFilterParameter _filterParameter;

        private RuleItem _selItem;
        /// <summary>
        /// Label passed in by the caller; when it is non-null, leaving step 3 keeps Selectedlabel
        /// instead of replacing it with the template's first platform.
        /// </summary>
        private string _enfroceLabel;
        public bool StartWithFilters { get; set; }

        /// <summary>
        /// Created only by the RulesView getter, so RulesView must have been read before
        /// FilterString, ShowAllTemplates, SilentMove or a Next from step 1 calls Refresh on it, or
        /// those calls throw NullReferenceException.
        /// </summary>
        private ICollectionView _rulesView;

        private ActionListModelUniv _relatedRulesToRunActionsList;

        /// <summary>
        /// Both flags are recomputed when leaving step 2, depending on whether the chosen
        /// template's output rule may still be changed.
        /// </summary>
        public bool IgnoreAfterTemplate { get; set; }
        public bool IsAfterTemplateEnabled { get; set; }

        public Guid SelectedRuleId { get; set; }
        public Guid AfterRuleId { get; set; }

        /// <summary>
        /// Set to true only by CreateEmptyRuleCommand; OnFinish resets it to false, so a normal
        /// Finish never reports an empty rule.
        /// </summary>
        public bool CreateEmptyRule { get; set; }
        public string RuleName { get; set; }
        public string RuleDescription { get; set; }

        public string LabelFirstPage => FilterParameter == RulesFilterParameter.ByPlatform
            ? "What platform would you like to work with?"
            : "What category would you like to work with?";

        /// <summary>
        /// Switching the filter clears the checks of the other list, so only one dimension's
        /// selections feed FullObjectsCollection and RuleFilter; choosing ByPlatform, for example,
        /// unchecks every category.
        /// </summary>
        public RulesFilterParameter FilterParameter
        {
            get => _filterParameter;
            set
            {
                _filterParameter = value;
                if (_filterParameter == RulesFilterParameter.ByPlatform)
                {
                    foreach (var capabilitesListItem in CapabilitesListItems)
                        capabilitesListItem.IsChecked = false;
                }
                else
                {
                    foreach (var platformsListItem in PlatformsListItems)
                        platformsListItem.IsChecked = false;
                }

                Notify();
            }
        }

        /// <summary>
        /// Lets the first page bind to one list that follows FilterParameter.
        /// </summary>
        public MTObservableCollection<CheckItems> FirstPageListItems =>
            FilterParameter == RulesFilterParameter.ByPlatform ? PlatformsListItems : CapabilitesListItems;

        public MTObservableCollection<CheckItems> CapabilitesListItems { get; set; }
        public MTObservableCollection<CheckItems> PlatformsListItems { get; set; }
        public MTObservableCollection<CheckItems> ObjectsListItems { get; set; }
        public MTObservableCollection<RuleItem> Rules { get; set; }
        public MTObservableCollection<RuleItem> AfterTemplatesList { get; set; }

        public RuleItem SelItem
        {
            get => _selItem;
            set
            {
                _selItem = value;
                Notify();
            }
        }

        /// <summary>
        /// Rebuilds ObjectsListItems from the Objects categories of every PSQueryPolicyRule in
        /// _sourceRules whose platforms, or categories when not filtering by platform, overlap the
        /// checked ones. Unlike the constructor, it applies no exclusions, so objects can come from
        /// rules that Rules does not hold. Previously checked object names stay checked after the
        /// rebuild.
        /// </summary>
        public void FullObjectsCollection()
        {
            // Captured before the Clear below, because otherwise every earlier object check would
            // be lost.
            var oldObjectsSelection = CheckedNames(ObjectsListItems);

            var hashSetObj = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            var selectedPlatforms = CheckedNames(PlatformsListItems);
            var selectedCapabilities = CheckedNames(CapabilitesListItems);

            foreach (var source in _sourceRules)
            {
                if (source is PSQueryPolicyRule itemRule)
                {
                    var tmpPlatforms = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    var tmpObjects = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    var tmpCapabilities = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                    // Categories are name/value pairs matched by name without case; for example
                    // {Name = "objects", Value = "User"} adds "User" to tmpObjects.
                    if (itemRule.Categories != null && itemRule.Categories.Count > 0)
                    {
                        foreach (var category in itemRule.Categories)
                        {
                            if (string.Compare(category.Name, "Platforms", StringComparison.OrdinalIgnoreCase) == 0)
                                tmpPlatforms.Add(category.Value);

                            if (string.Compare(category.Name, "Objects", StringComparison.OrdinalIgnoreCase) == 0)
                                tmpObjects.Add(category.Value);

                            if (string.Compare(category.Name, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                                tmpCapabilities.Add(category.Value);
                        }
                    }

                    // Example: with Windows checked, a rule tagged Platforms=Windows,Linux and
                    // Objects=User,Group contributes User and Group; a rule with no Platforms
                    // entry contributes nothing.
                    if (FilterParameter == RulesFilterParameter.ByPlatform)
                    {
                        if (tmpPlatforms.Count > 0 && tmpPlatforms.Any(selectedPlatforms.Contains))
                            foreach (var tmpObj in tmpObjects)
                                hashSetObj.Add(tmpObj);
                    }
                    else
                    {
                        if (tmpCapabilities.Count > 0 && tmpCapabilities.Any(selectedCapabilities.Contains))
                            foreach (var tmpObj in tmpObjects)
                                hashSetObj.Add(tmpObj);
                    }
                }
            }

            // The set is copied out, sorted with the default string comparer and re-added, so the
            // list shows each object once in sorted order.
            ObjectsListItems.Clear();
            var objCollection = hashSetObj.ToList();
            objCollection.Sort();
            foreach (var objName in objCollection)
            {
                var isChecked = oldObjectsSelection.Contains(objName);
                ObjectsListItems.Add(new CheckItems {Name = objName, IsChecked = isChecked});
            }
        }

        /// <summary>
        /// Loads labels, builds all lists from the current policy rules and stores the window the
        /// commands close. The optional label, when given, is forced as the selected label.
        /// </summary>
        public NewRuleWizardViewModel(ConfigWindowViewModel parentVM, Window hwnd, string label = null)
        {
            _enfroceLabel = label;

            _parentVM = parentVM;

            AllLabels = GetAllLabel();

            // With no labels yet, the dialog starts in NewLabel mode with the name Custom Rules;
            // otherwise Custom Rules is added to the list if needed and selected.
            if (AllLabels.Count == 0)
            {
                Mode = LabelCreatingMode.NewLabel;
                NewLabelName = "Custom Rules";
                Notify();
            }
            else
            {
                if (AllLabels.Find(j => string.Compare(j, "Custom Rules", StringComparison.OrdinalIgnoreCase) == 0) !=
                    null)
                {
                    Selectedlabel = "Custom Rules";
                }
                else
                {
                    AllLabels.Add("Custom Rules");
                    Selectedlabel = "Custom Rules";
                }
            }

            // A caller-supplied label overrides the Custom Rules default and is added to AllLabels
            // when it is not already there.
            if (!string.IsNullOrWhiteSpace(label))
            {
                if (!AllLabels.Contains(label))
                    AllLabels.Add(label);
                Selectedlabel = label;
            }

            _wizardStep = 0;
            _wizardPreviousStep = 0;
            CreateEmptyRule = false;

            CapabilitesListItems = new MTObservableCollection<CheckItems>();
            PlatformsListItems = new MTObservableCollection<CheckItems>();
            ObjectsListItems = new MTObservableCollection<CheckItems>();
            Rules = new MTObservableCollection<RuleItem>();
            AfterTemplatesList = new MTObservableCollection<RuleItem>();

            // The Guid.Empty entry means no output rule; it has SortOrder 0 and is added first,
            // and OrderBy is stable, so it stays ahead of any other item that also sorts at 0.
            AfterTemplatesList.Add(new RuleItem {Name = "Do nothing", Id = Guid.Empty, SortOrder = 0});

            var hashSetPlatform = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var hashSetCapabilities = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var hashSetModules = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // Collects the ids of modules that can be disabled and are reported as off; rules
            // whose SourceExtId is among them are skipped below.
            var allModules = RootNode.GetModulesInformation(parentVM.CommunicationManager);
            foreach (var ext in allModules)
            {
                if (ext.CanBeDisabled && parentVM.CommunicationManager.GetExtStatus(ext.Id) == false)
                {
                    hashSetModules.Add(ext.Id);
                }
            }

            _sourceRules = parentVM.CommunicationManager.GetPolicyRules(false);

            var deprGuids = RootNode.GetRootNode().GetDeprecatedGuids();

            // Only PSQueryPolicyRule items that are not Invisible are considered; each continue
            // below drops a rule from both Rules and AfterTemplatesList.
            foreach (var source in _sourceRules)
            {
                if (source is PSQueryPolicyRule itemRule && source.Type != RuleTypeHandleEnum.Invisible)
                {
                    if (hashSetModules.Contains(itemRule.SourceExtId))
                        continue;

                    // Only the first label is checked, and the comparison is exact and
                    // case-sensitive.
                    if (itemRule.Labels != null && itemRule.Labels.Count > 0 &&
                        itemRule.Labels[0] == "WebAdmin Rules (Pre-configured)")
                        continue;

                    // A rule is dropped when either its own id or the template it came from is
                    // listed as deprecated.
                    if (source.SourceTemplateRuleId != Guid.Empty && deprGuids.Contains(source.SourceTemplateRuleId))
                        continue;

                    if (deprGuids.Contains(source.RuleId))
                        continue;

                    // Output rules become choices for the after-rule page, except the excluded id
                    // and those whose Applicability is PSGroupPolicyRule, RG or
                    // PSFamilyGroupPolicyRule.
                    if (itemRule.Type == RuleTypeHandleEnum.Output && itemRule.RuleId != _excludeObsoleteCSVOut)
                    {
                        if (itemRule.Categories != null && itemRule.Categories.Count > 0)
                        {
                            Category tmp = itemRule.Categories.Find(fz => fz.Name == "Applicability");
                            if (tmp != null && (tmp.Value == "PSGroupPolicyRule" || tmp.Value == "RG" ||
                                                tmp.Value == "PSFamilyGroupPolicyRule"))
                                continue;
                        }

                        // Rules missing from ChangeOutputTypeViewModel.RulesOrder get 255, which
                        // places them after listed rules when sorted by SortOrder.
                        var order = 255;
                        if (ChangeOutputTypeViewModel.RulesOrder.ContainsKey(itemRule.RuleId.ToString()))
                            order = ChangeOutputTypeViewModel.RulesOrder[itemRule.RuleId.ToString()];

                        AfterTemplatesList.Add(
                            new RuleItem
                            {
                                Id = itemRule.RuleId,
                                Name = itemRule.Name,
                                Description = itemRule.Description,
                                TargetSystem = string.Empty,
                                TargetObjects = new List<string>(),
                                TargetSystems = new List<string>(),
                                PostCommands = itemRule.PostCommands,
                                SortOrder = order
                            });
                    }

                    // A rule with no categories is never added to Rules, even when its type is
                    // Normal.
                    if (itemRule.Categories != null && itemRule.Categories.Count > 0)
                    {
                        var tmpPlatforms = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        var tmpObjects = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        var tmpCapabilities = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                        foreach (var category in itemRule.Categories)
                        {
                            // Blank platform values are ignored here, though FullObjectsCollection
                            // adds them.
                            if (string.Compare(category.Name, "Platforms", StringComparison.OrdinalIgnoreCase) == 0
                                && !string.IsNullOrWhiteSpace(category.Value))
                            {
                                tmpPlatforms.Add(category.Value);
                            }

                            if (string.Compare(category.Name, "Objects", StringComparison.OrdinalIgnoreCase) == 0)
                                tmpObjects.Add(category.Value);

                            if (string.Compare(category.Name, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                                tmpCapabilities.Add(category.Value);
                        }

                        if (itemRule.Type == RuleTypeHandleEnum.Normal)
                        {
                            foreach (var t in tmpPlatforms)
                            {
                                hashSetPlatform.Add(t);
                            }

                            foreach (var t in tmpCapabilities)
                            {
                                hashSetCapabilities.Add(t);
                            }

                            // An unparsable DefaultOutputRule value leaves defaultOutput at
                            // Guid.Empty instead of failing the whole load, since Guid.Parse
                            // throws on bad input.
                            var defaultOutput = Guid.Empty;
                            if (itemRule.Categories != null && itemRule.Categories.Count > 0)
                            {
                                Category tmpDefaultOut = itemRule.Categories.Find(cat => cat.Name == "DefaultOutputRule");
                                if (tmpDefaultOut != null && !string.IsNullOrWhiteSpace(tmpDefaultOut.Value))
                                {
                                    try
                                    {
                                        defaultOutput = Guid.Parse(tmpDefaultOut.Value);
                                    }
                                    catch
                                    {
                                        defaultOutput = Guid.Empty;
                                    }
                                }
                            }

                            // All AltRuleNames values are joined with semicolons, for example
                            // "Logon" and "Sign-in" become "Logon;Sign-in", and RuleFilter
                            // searches that string.
                            string joinedString = string.Empty;
                            if (itemRule.Categories != null)
                            {
                                List<Category> altNames =
                                    itemRule.Categories.FindAll(o => o.Name == "AltRuleNames");
                                if (altNames != null && altNames.Count > 0)
                                {
                                    joinedString = string.Join(";",
                                        altNames.Select(v => v.Value).ToList());
                                }
                            }

                            // TargetSystem joins the platforms with commas, such as
                            // "Windows,Linux"; TargetSystems keeps them as a list for RuleFilter
                            // and for the label chosen at step 3.
                            Rules.Add(new RuleItem
                            {
                                Id = itemRule.RuleId,
                                Name = itemRule.Name,
                                AltNames = joinedString,
                                Description = itemRule.Description,
                                TargetSystem = tmpPlatforms.Any() ? string.Join(",", tmpPlatforms) : string.Empty,
                                TargetObjects = tmpObjects.ToList(),
                                TargetSystems = tmpPlatforms.ToList(),
                                PostCommands = itemRule.PostCommands,
                                TargetCapabilites = tmpCapabilities.ToList(),
                                DesiredOutput = defaultOutput
                            });
                        }
                    }
                }
            }

            // Sorted by clearing and re-adding, so the same collection instance stays bound while
            // its order changes.
            var sotredAfterTemplatesList = AfterTemplatesList.OrderBy(a => a.SortOrder).ToList();
            AfterTemplatesList.Clear();
            foreach (var item in sotredAfterTemplatesList)
            {
                AfterTemplatesList.Add(item);
            }

            // Platform and category check items start unchecked, so Next stays disabled on page 0
            // until one is checked.
            var platforms = hashSetPlatform.ToList();
            platforms.Sort();
            foreach (var name in platforms)
            {
                PlatformsListItems.Add(new CheckItems {Name = name});
            }

            var items = hashSetCapabilities.ToList();
            items.Sort();
            foreach (var name in items)
            {
                CapabilitesListItems.Add(new CheckItems {Name = name});
            }


            // Commands close this window and the action list model copies it when created, so it
            // must be set before either is used.
            Hwnd = hwnd;

        }

        /// <summary>
        /// Closes with DialogResult false so the caller sees a cancelled dialog.
        /// </summary>
        public ICommand CancelCommand => new RCommand(() =>
        {
            Hwnd.DialogResult = false;
            Hwnd.Close();
        }, () => true);

        /// <summary>
        /// Ends the wizard at any page with CreateEmptyRule true, skipping template and label
        /// selection.
        /// </summary>
        public ICommand CreateEmptyRuleCommand => new RCommand(() =>
        {
            CreateEmptyRule = true;
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }, () => true);

        public Visibility Page1Visibility => _wizardStep == 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility Page2Visibility => _wizardStep == 1 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility Page3Visibility => _wizardStep == 2 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Page4 is shown at step 4 and Page5 at step 3, so the page names do not follow step
        /// order.
        /// </summary>
        public Visibility Page4Visibility => _wizardStep == 4 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility Page5Visibility => _wizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The show-all shortcut is only offered on the first three pages, before a template is
        /// chosen.
        /// </summary>
        public Visibility ShowAllTemplateVisibility => _wizardStep < 3 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility AfterRuleVisibility => Visibility.Visible;

        /// <summary>
        /// Reached only from NextCommand at step 4, after ResultLabel and Labels are set.
        /// </summary>
        private void OnFinish()
        {
            CreateEmptyRule = false;

            Hwnd.DialogResult = true;
            Hwnd.Close();
        }

        /// <summary>
        /// Enables Next per page: a checked platform or category on page 0, a checked object on
        /// page 1, a selected rule on page 2, any state on page 3, and a non-blank RuleName on page
        /// 4.
        /// </summary>
        private bool NextCommandAvaliable()
        {
            if (_wizardStep == 0)
            {
                if (FilterParameter == RulesFilterParameter.ByPlatform)
                {
                    return PlatformsListItems.Any(o => o.IsChecked);
                }
                else
                {
                    return CapabilitesListItems.Any(o => o.IsChecked);
                }
            }

            if (_wizardStep == 1)
            {
                return ObjectsListItems.Any(o => o.IsChecked);
            }

            if (_wizardStep == 2)
            {
                return SelItem != null;
            }

            if (_wizardStep == 4)
            {
                return !string.IsNullOrWhiteSpace(RuleName);
            }

            if (_wizardStep == 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The last page, step 4, turns Next into Finish.
        /// </summary>
        public string NextButtonName => _wizardStep == 4 ? "Finish" : "Next";

        /// <summary>
        /// Checks every platform and category, rebuilds the objects, checks them all and jumps
        /// straight to step 2, so the rule list shows every rule with a platform or category and an
        /// object whatever FilterParameter is.
        /// </summary>
        public ICommand ShowAllTemplates => new RCommand(() =>
        {
            foreach (var platformsListItem in PlatformsListItems)
            {
                platformsListItem.IsChecked = true;
            }

            foreach (var capabilitesListItem in CapabilitesListItems)
            {
                capabilitesListItem.IsChecked = true;
            }

            FullObjectsCollection();

            foreach (var objectsListItem in ObjectsListItems)
            {
                objectsListItem.IsChecked = true;
            }

            _wizardPreviousStep = _wizardStep;
            _wizardStep = 2;
            _rulesView.Refresh();
            Notify();
        }, () => true);

        /// <summary>
        /// Jumps to step 2 without rebuilding ObjectsListItems, so RuleFilter uses whatever objects
        /// are already checked; with none checked, every rule is hidden.
        /// </summary>
        public void SilentMove()
        {
            _wizardPreviousStep = 1;
            _wizardStep = 2;
            _rulesView.Refresh();
            Notify();
        }

        /// <summary>
        /// Does the work for the page being left and then advances one step; at step 4 it resolves
        /// the label and closes instead of advancing.
        /// </summary>
        public ICommand NextCommand => new RCommand(() =>
        {
            _wizardPreviousStep = _wizardStep;
            // Both branches make the same call, so leaving page 0 always rebuilds the objects from
            // the current first-page checks.
            if (_wizardStep == 0)
            {
                if (_wizardPreviousStep == 0)
                {
                    if (FilterParameter == RulesFilterParameter.ByPlatform)
                    {
                        FullObjectsCollection();
                    }
                    else
                    {
                        FullObjectsCollection();
                    }
                }
            }

            // Refreshed before page 2 appears so the rule list reflects the objects just checked.
            if (_wizardStep == 1)
            {
                _rulesView.Refresh();
            }

            // Copies the chosen template into the result properties and picks the output rule,
            // starting from an editable after-rule choice.
            if (_wizardStep == 2)
            {
                if (SelItem != null)
                {
                    RuleName = SelItem.Name;
                    RuleDescription = SelItem.Description;
                    SelectedRuleId = SelItem.Id;
                    IsAfterTemplateEnabled = true;
                    IgnoreAfterTemplate = false;

                    // Output rule logic runs only when the template has post commands and there is
                    // at least one after-template.
                    if (SelItem.PostCommands != null && SelItem.PostCommands.Count > 0 && AfterTemplatesList != null &&
                        AfterTemplatesList.Count > 0)
                    {
                        // Templates listed in PSQueryPolicy.CustomOutputRules get no output rule,
                        // and the choice is locked.
                        if (PSQueryPolicy.CustomOutputRules.Contains(SelItem.Id))
                        {
                            AfterRuleId = Guid.Empty;
                            IsAfterTemplateEnabled = false;
                            IgnoreAfterTemplate = true;
                        }
                        else if (SelItem != null && SelItem.DesiredOutput != Guid.Empty && AfterRuleId == Guid.Empty)
                        {
                            RuleItem afterRuleItem =
                                AfterTemplatesList.ToList().Find(x => x.Id == SelItem.DesiredOutput);
                            if (afterRuleItem != null)
                            {
                                AfterRuleId = afterRuleItem.Id;
                                IsAfterTemplateEnabled = true;
                                IgnoreAfterTemplate = false;
                            }
                        }
                        else
                        {
                            // Otherwise an after-template sharing a post command name, compared
                            // without case, is chosen and locked; when several match, the last one
                            // in the list wins.
                            var hashId = new HashSet<string>();
                            foreach (var command in SelItem.PostCommands)
                            {
                                hashId.Add(command.Command);
                            }

                            foreach (var itemRuleItem in AfterTemplatesList)
                            {
                                if (itemRuleItem.PostCommands != null && itemRuleItem.PostCommands.Count > 0)
                                {
                                    if (itemRuleItem.PostCommands.Find(o =>
                                            hashId.Contains(o.Command, StringComparer.OrdinalIgnoreCase)) != null)
                                    {
                                        AfterRuleId = itemRuleItem.Id;
                                        IsAfterTemplateEnabled = false;
                                        IgnoreAfterTemplate = true;
                                    }
                                }
                            }
                        }
                    }

                    // Unless locked above, a DefaultOutputType from settings that is present in
                    // AfterTemplatesList replaces the choice; a failure to read settings is only
                    // logged and leaves AfterRuleId as it was.
                    if (!IgnoreAfterTemplate)
                    {
                        try
                        {
                            var settings = _parentVM.CommunicationManager.GetSettings();
                            if (settings != null && settings.DefaultOutputType != Guid.Empty &&
                                AfterTemplatesList.ToList().Find(q => q.Id == settings.DefaultOutputType) != null)
                            {
                                AfterRuleId = settings.DefaultOutputType;
                            }
                        }
                        catch (Exception exception)
                        {
                            PM.GetLog().Trace(exception, "GetSettings");
                        }
                    }
                }
            }

            // Unless a label was forced, leaving step 3 proposes the template's first platform as
            // the label, adding it to AllLabels; for a template targeting Windows,Linux the label
            // becomes Windows.
            if (_wizardStep == 3)
            {
                if (SelItem != null && _enfroceLabel == null)
                {
                    string selectedLabel = Selectedlabel;
                    if (SelItem.TargetSystems != null &&
                        SelItem.TargetSystems.Any())
                        selectedLabel = SelItem.TargetSystems[0];

                    if (!AllLabels.Contains(selectedLabel))
                        AllLabels.Add(selectedLabel);

                    Selectedlabel = selectedLabel;
                    Notify();
                }
            }

            // Finish resolves ResultLabel; the wizard stays open when no existing label is
            // selected or when the new name clashes with an existing one.
            if (_wizardStep == 4)
            {
                ResultLabel = string.Empty;

                if (Mode == LabelCreatingMode.SelectExisting)
                {
                    if (Selectedlabel == null)
                        return;

                    ResultLabel = Selectedlabel;
                }
                else
                {
                    var allLabel = GetAllLabel();
                    // The new name is trimmed and compared without case against a fresh label
                    // list; " custom rules " against an existing Custom Rules shows the error and
                    // keeps the wizard open.
                    var newLabel = (NewLabelName ?? "").Trim();
                    if (allLabel.FindIndex(x => string.Compare(x, newLabel, StringComparison.OrdinalIgnoreCase) == 0) !=
                        -1)
                    {
                        var teString = string.Format(Resources.LabelIsAlreadyExists, newLabel);
                        FlatMessageBoxViewModel.Show(Hwnd,
                            MessageBoxType.Error,
                            Resources.MessageBoxCaption,
                            teString);


                        return;
                    }

                    ResultLabel = newLabel;
                }

                // The result always carries exactly one label.
                Labels = new List<string> {ResultLabel};
                OnFinish();
            }
            else
            {
                // Step 4 closes above, so _wizardStep never goes past 4 here.
                _wizardStep++;
                Notify();
            }
        }, NextCommandAvaliable);

        /// <summary>
        /// Back is disabled on the first page only.
        /// </summary>
        private bool BackCommandAvaliable()
        {
            return _wizardStep != 0;
        }

        public ICommand BackCommand => new RCommand(() =>
        {
            _wizardPreviousStep = _wizardStep;

            if (_wizardStep > 0)
                _wizardStep--;

            Notify();
        }, BackCommandAvaliable);


        private string _filterString = string.Empty;

        /// <summary>
        /// Each change re-runs RuleFilter over all rules through the refreshed view.
        /// </summary>
        public string FilterString
        {
            get => _filterString;
            set
            {
                _filterString = value;
                _rulesView.Refresh();
                Notify();
            }
        }

        /// <summary>
        /// Builds the default view over Rules once, sorted by Name ascending and filtered by
        /// RuleFilter; later reads return the same view.
        /// </summary>
        public ICollectionView RulesView
        {
            get
            {
                if (_rulesView == null)
                {
                    if (Rules == null)
                    {
                        Rules = new MTObservableCollection<RuleItem>();
                    }

                    _rulesView = CollectionViewSource.GetDefaultView(Rules);
                    _rulesView.SortDescriptions.Add(new SortDescription {PropertyName = "Name"});
                    _rulesView.Filter = RuleFilter;
                }

                return _rulesView;
            }
        }

        /// <summary>
        /// The names of the checked items, compared without case.
        /// </summary>
        private static HashSet<string> CheckedNames(IEnumerable<CheckItems> items) =>
            new HashSet<string>(items.Where(e => e.IsChecked).Select(r => r.Name), StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// A rule passes when the search text, if any, occurs in its Name or AltNames ignoring
        /// case, and it shares at least one platform or category with the checked ones and at least
        /// one object with the checked objects.
        /// </summary>
        private bool RuleFilter(object item)
        {
            var selectedPlatforms = CheckedNames(PlatformsListItems);
            var selectedObjects = CheckedNames(ObjectsListItems);
            var selectedCapabilities = CheckedNames(CapabilitesListItems);

            // Items that are not RuleItem throw on this cast; only a null item reaches the false
            // return.
            RuleItem ruleItem = (RuleItem) item;
            if (ruleItem == null)
                return false;

            bool filtered = true;
            if (!string.IsNullOrWhiteSpace(_filterString))
            {
                filtered = (ruleItem.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1 ||
                            (!string.IsNullOrWhiteSpace(ruleItem.AltNames) && ruleItem.AltNames.IndexOf(_filterString, 0,
                                StringComparison.CurrentCultureIgnoreCase) != -1));
            }

            // Example: with Windows and User checked, a rule targeting Windows with objects User
            // and Group passes, while one targeting only Linux does not.
            if (FilterParameter == RulesFilterParameter.ByPlatform)
            {
                return filtered && ruleItem.TargetSystems.Any(selectedPlatforms.Contains) &&
                       ruleItem.TargetObjects.Any(selectedObjects.Contains);
            }
            else
            {
                return filtered && ruleItem.TargetCapabilites.Any(selectedCapabilities.Contains) &&
                       ruleItem.TargetObjects.Any(selectedObjects.Contains);
            }
        }

        public List<CmdLetCommand> RelatedRulesToRun { get; set; }

        /// <summary>
        /// Created once and reused; RelatedRulesToRun is made non-null first and passed by ref
        /// through a local, and Hwnd and the parent view model are copied at creation.
        /// </summary>
        public ActionListModelUniv RelatedRulesToRunActionsList
        {
            get
            {
                if (RelatedRulesToRun == null)
                {
                    RelatedRulesToRun = new List<CmdLetCommand>();
                }

                if (_relatedRulesToRunActionsList == null)
                {
                    var tmp = RelatedRulesToRun;
                    _relatedRulesToRunActionsList =
                        new ActionListModelUniv(ref tmp,
                            this,
                            WorkModeEnum.ShowPostActions | WorkModeEnum.ShowRunRuleCommand)
                        {
                            Hwnd = Hwnd,
                            ParentVM = _parentVM
                        };
                }

                return _relatedRulesToRunActionsList;
            }
        }

        public LabelCreatingMode Mode { get; set; }
        public string NewLabelName { get; set; }

        public List<string> Labels { get; set; }
        public List<string> AllLabels { get; set; }

        public string Selectedlabel { get; set; }

        public string ResultLabel { get; set; }

        /// <summary>
        /// Reads labels from the first BusinessRules child of the root node and returns them
        /// sorted; a missing root, child or label set yields an empty list.
        /// </summary>
        private List<string> GetAllLabel()
        {
            HashSet<string> allLabel = new HashSet<string>();

            RootNode rootNode = RootNode.GetRootNode();

            if (rootNode != null)
            {
                if (rootNode.Children != null)
                {
                    BusinessRules node = rootNode.Children.OfType<BusinessRules>().Select(i => i).FirstOrDefault();
                    if (node != null)
                        allLabel = node.GetAllLabels();
                }
            }

            if (allLabel == null || allLabel.Count == 0)
                return new List<string>();

            return allLabel.OrderBy(q => q).ToList();
        }

        private bool _isBusy;

        /// <summary>
        /// Raises a change notice for IsBusy by name and then calls Notify without a name.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                Notify("IsBusy");
                Notify();
            }
        }

        public CommunicationMgr CommunicationManager { get; private set; }

        private Window Hwnd { get; set; }

        /// <summary>
        /// Hands this instance to the action list model as its VMBase.
        /// </summary>
        public VMBase GetVmBase()
        {
            return this;
        }

        /// <summary>
        /// Lets the action list model request a change notice from this view model.
        /// </summary>
        public void Update()
        {
            Notify();
        }
    }
}
