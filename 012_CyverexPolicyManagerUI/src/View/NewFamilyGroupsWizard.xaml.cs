/*
 * Declares two data items for the family-groups wizard, a group type and a group-by property, plus
 * the wizard window, whose constructor loads the XAML and subscribes an empty Loaded handler.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.TreeItems;
using System.Windows;
using System.Windows.Controls;


namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Holds a group type name and its target system; these auto-property setters raise no change
    /// notification, so bindings see only values present when bound.
    /// </summary>
    public class TypeOfGroupItem : VMBase
    {
        public string Name { get; set; }
        public string TargetSystem { get; set; }
       


    }

    public class GroupByPropertyItem : VMBase
    {
        public string Name { get; set; }
        public string AttrName { get; set; }
        public string Description { get; set; }
        public string TargetSystem { get; set; }
        public string SourceSystem { get; set; }
    }

    /// <summary>
    /// Interaction logic for NewFamilyGroupsWizard.xaml
    /// </summary>
    public partial class NewFamilyGroupsWizard : Window
    {
        public NewFamilyGroupsWizard()
        {
          


            InitializeComponent();
            Loaded += NewFamilyGroupsWizard_Loaded;
          

        }
        private void NewFamilyGroupsWizard_Loaded(object sender, RoutedEventArgs e)
        {



        }
    }
}
