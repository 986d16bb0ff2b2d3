/*
 * Edits one RuleWebPublish record for publishing a rule to the web portal: its scope, the rule
 * guids it is published for, and the property ids it publishes. The constructor either builds a
 * new unpublished record or takes the caller's record by reference, so every later change lands on
 * that object. Two commands open modal pickers that take Hwnd as owner, write the chosen ids back
 * into StoreItem and notify the comma-joined summary strings. Those strings are rebuilt on each
 * read from the two lookup dictionaries. Hwnd must be set before any command runs, because OK and
 * Unpublish close it and the pickers use it as owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.Dialogs.PublishRuleToWebDialog
{
    /// <summary>
    /// Interaction logic for PublishToWebDialog.xaml
    /// </summary>
    public partial class PublishRuleToWebDialog : Window
    {
        /// <summary>
        /// Only loads the XAML; no view model is created or assigned here.
        /// </summary>
        public PublishRuleToWebDialog()
        {
            this.InitializeComponent();
        }

    }

    /// <summary>
    /// Display data for one rule guid, read by PublishAUValues to build entries of the form
    /// AdminUnit/Name.
    /// </summary>
    public class WebRuleInfo
    {
        public string Name { get; set; }
        public string AdminUnit { get; set; }
        public string Description { get; set; }
    }

    public class PublishRuleToWebDialogVM : VMBase
    {
        /// <summary>
        /// Keyed by the guids stored in StoreItem.PublishedGuids; guids with no entry are left out
        /// of the summary text.
        /// </summary>
        private Dictionary<Guid, WebRuleInfo> mapRuleToInfo;
        /// <summary>
        /// Maps a property id to its display name, and is also handed whole to the properties
        /// picker as the full list of choices.
        /// </summary>
        private Dictionary<string, string> mapPropToDisplayName;
        /// <summary>
        /// True only when the constructor received an existing record.
        /// </summary>
        private bool isEditMode;

        /// <summary>
        /// Set only by UnpublishCommand. OK and Unpublish both close with DialogResult true, so the
        /// caller reads this flag to tell them apart.
        /// </summary>
        public bool Unpublish { get; set; }
        public RuleWebPublish StoreItem { get; set; }

        public PublishRuleToWebDialogVM(RuleWebPublish storeItem, Dictionary<Guid, WebRuleInfo> mapRuleToInfo, Dictionary<string, string> mapPropToDisplayName)
        {
            this.mapRuleToInfo = mapRuleToInfo;
            this.mapPropToDisplayName = mapPropToDisplayName;

            // A null record means a new publish entry: not yet published, scope taken from the web
            // query, and empty lists so the summary getters and the pickers always get non-null
            // lists.
            if (storeItem == null)
            {
                StoreItem = new RuleWebPublish
                {
                    IsPublished = false,
                    PublishRuleScope = RuleWebPublishScope.ScopeFromWebQuery,
                    PublishedGuids = new List<Guid>(),
                    PublishedPropeties = new List<string>()
                };
            }
            else
            {
                // The record is kept by reference, so RuleScope and both picker commands change
                // the caller's object directly.
                StoreItem = storeItem;
                this.isEditMode = true;
            }

        }

        public string Caption
        {
            get
            {
                return Resources.PublishToWebPortalDialog_Caption;
            }
        }

        /// <summary>
        /// Gets or sets the dialog window handle.
        /// </summary>
        public Window Hwnd { get; set; }


        /// <summary>
        /// Reads and writes straight through to StoreItem; no separate copy is kept.
        /// </summary>
        public RuleWebPublishScope RuleScope
        {
            get { return StoreItem.PublishRuleScope; }
            set
            {
                StoreItem.PublishRuleScope = value;
                Notify(() => RuleScope);
            }
        }

        /// <summary>
        /// Builds a new two-item list on every read, pairing the text shown to the user with the
        /// scope value it selects.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, RuleWebPublishScope>> RuleScopeList
        {
            get
            {
                return new ObservableCollection<KeyValuePair<string, RuleWebPublishScope>>()
                {
                    new KeyValuePair<string, RuleWebPublishScope>("Use scope from the rule configuration (when available)", RuleWebPublishScope.ScopeFromRule),
                    new KeyValuePair<string, RuleWebPublishScope>("Use scope from the Web Query selected by user", RuleWebPublishScope.ScopeFromWebQuery)
                };
            }

        }

        /// <summary>
        /// Joins display names in list order and skips ids missing from the map. Example: ids a, x,
        /// b with a→Alpha and b→Beta give "Alpha,Beta".
        /// </summary>
        public string PublishedPropertiesValues
        {
            get
            {
                if (StoreItem.PublishedPropeties != null && StoreItem.PublishedPropeties.Count > 0)
                {
                    var str = new StringBuilder();

                    foreach (var item in StoreItem.PublishedPropeties)
                    {
                        if (mapPropToDisplayName.ContainsKey(item))
                        {
                            // The comma is added only once text exists, so a skipped first id
                            // never leaves a leading comma.
                            if (str.Length != 0) str.Append(",");

                            var propDisplayName = mapPropToDisplayName[item];

                            str.Append(propDisplayName);
                        }
                    }

                    return str.ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Opens a fixed help article address through the shell; the command is always enabled.
        /// </summary>
        public ICommand GoToHelpDeskUrl
        {
            get
            {
                return new RCommand(() =>
                {
                    Process.Start(@"https://helpdesk.example/hc/en-us/articles/6752694696845");
                },
                () => true);
            }
        }

        /// <summary>
        /// The unpublish page is shown only for a record that is already published.
        /// </summary>
        public Visibility ShowUnpublishPage
        {
            get
            {
                if (StoreItem.IsPublished == false) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }


        /// <summary>
        /// Example: g1 {AdminUnit "East", Name "R1"} and g2 {AdminUnit blank, Name "R2"} give
        /// "East/R1,R2"; a blank admin unit drops both the unit and the slash.
        /// </summary>
        public string PublishAUValues
        {
            get
            {
                if (StoreItem.PublishedGuids != null && StoreItem.PublishedGuids.Count > 0)
                {
                    var str = new StringBuilder();

                    foreach (var item in StoreItem.PublishedGuids)
                    {
                        if (mapRuleToInfo.ContainsKey(item))
                        {
                            var storeItem = mapRuleToInfo[item];

                            if (str.Length != 0) str.Append(",");

                            if (!string.IsNullOrWhiteSpace(storeItem.AdminUnit))
                            {
                                str.Append(storeItem.AdminUnit);
                                str.Append("/");
                            }
                            str.Append(storeItem.Name);

                            

                        }
                    }

                    return str.ToString();
                }

                return string.Empty;
            }
        }


        public ICommand PublishedPropertiesCommand
        {
            get
            {
                return new RCommand( () =>
                {
                    // Opens the property picker modally over Hwnd and seeds it with the full map
                    // and the ids already chosen. Cancel leaves StoreItem unchanged.
                    var view = new SelectWebQueriesPropsView();
                    var vm = new SelectWebQueriesPropsVM(
                        mapPropToDisplayName, 
                        StoreItem.PublishedPropeties
                        )
                    { Hwnd = view};

                    vm.Hwnd = view;

                    view.DataContext = vm;

                    view.Owner = Hwnd;

                    var result = view.ShowDialog();


                    if (result == true)
                    {
                        // When nothing is selected, the existing list is cleared in place rather
                        // than replaced. Otherwise it is replaced by a new list of the selected
                        // ids in picker order.
                        if (vm.WebRulePropItems.Where(z => z.IsSelected == true).Select(z => z.Id).ToList().Count == 0)
                        {
                            StoreItem.PublishedPropeties.Clear();
                        }
                        else
                        {
                            StoreItem.PublishedPropeties = vm.WebRulePropItems.Where(z => z.IsSelected == true).Select(z => z.Id).ToList();
                        }


                        // Only the properties summary is notified; the scope and rule summaries
                        // are untouched by this picker.
                        Notify(() => PublishedPropertiesValues);
                    }


                },
             () =>

             {

                 return true;
             });
            }
        }


        public ICommand PublishAUCommand
        {
            get
            {
                return new RCommand( () =>
                {
                    // Same flow for rule selection, except that on OK the guid list is always
                    // replaced by a new list, even when it is empty.
                    var view = new SelectWebQueriesView();
                    var vm = new SelectWebQueriesVM(StoreItem.PublishedGuids) { Hwnd = view };

                    vm.Hwnd = view;

                    view.DataContext = vm;

                    view.Owner = Hwnd;

                    var result = view.ShowDialog();


                    if (result == true)
                    {
                        
                        StoreItem.PublishedGuids = vm.WebRuleItems.Where(z => z.IsSelected == true).Select(z => z.Id).ToList();

                        Notify(() => PublishAUValues);
                    }


                },
            () =>

            {

                return true;
            });
            }
        }

        public ICommand OKCommand
        {
            get
            {
                // Closes with DialogResult true and leaves Unpublish false. It is enabled through
                // IsOkEnabled, which always returns true.
                return new RCommand(() =>
                {
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }
                , IsOkEnabled);
            }
        }


        public ICommand UnpublishCommand
        {
            get
            {
                // Enabled only while the record is published. It sets Unpublish before closing so
                // the caller sees the flag once ShowDialog returns.
                return new RCommand(() =>
                {
                    Unpublish = true;
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }
                , ()=> { return StoreItem.IsPublished; });
            }
        }

        public bool IsOkEnabled()
        {
            return true;
        }

    }

}
