/*
 * Builds a rule-selection dialog whose data context is a VMWrapper2 holding rule items, an empty
 * set of selected Guids and an empty Guid-to-string map. One constructor builds the items from a
 * single business-rule set with optional hidden and preselected node IDs. The other builds one
 * item for each business-rule set in a list. Both label the package Extension Name and give the
 * view model this window as its owner.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Automation;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for SelectRuleDialog.xaml
    /// </summary>
    public partial class SelectRuleDialog : Window
    {

        // -------------------------------------------------------------------
        public SelectRuleDialog(BusinessRules businessRules, GroupsRules groupRules, 
            bool multipleSeclect=false, 
            string webFilterExtension ="", 
            List<Guid> hideNodesIds =null,
            List<Guid> selectNodesIds =null)
        {
            InitializeComponent();

            // The hide and select lists are passed through unchanged, null included.
            var rc = RulesCheckViewModel2.CreateItems(businessRules, groupRules, webFilterExtension, hideNodesIds, selectNodesIds);
            DataContext = new VMWrapper2
            {
                Multiselect = multipleSeclect,
                Items = rc,
                PackageName = "Extension Name",
                Hwnd = this,
                SelectedRules = new HashSet<Guid>(),
                SelectedRulesMap = new Dictionary<Guid, string>()
            };
        }

        // -------------------------------------------------------------------
        public SelectRuleDialog(List<BusinessRules> lstbusinessRules, GroupsRules groupRules,
            bool multipleSeclect = false,
            string webFilterExtension = "")
        {
            var lstRules = new List<RulesCheckViewModel2>();
            foreach (var businessRules in lstbusinessRules)
            {
                var gt = RulesCheckViewModel2.CreateItems(businessRules, groupRules, webFilterExtension, null, null);
                // A rule set contributes only when CreateItems returns exactly one item; sets
                // yielding zero or several items are left out of the dialog.
                if (gt.Count == 1)
                {
                    lstRules.Add(gt[0]);
                }
            }

            InitializeComponent();

            DataContext = new VMWrapper2
            {
                Multiselect = multipleSeclect,
                Items = lstRules,
                PackageName = "Extension Name",
                Hwnd = this,
                SelectedRules = new HashSet<Guid>(),
                SelectedRulesMap = new Dictionary<Guid, string>()
            };
        }
        // -------------------------------------------------------------------
    }
}
