/*
 * Builds a lazily loaded tree of directory containers for a dialog that picks one of them and
 * returns its DN, display name and object class. The view model fetches the top level through
 * CommunicationManager.BrowseADContainers when it is constructed. Each OUBrowserTreeItem calls
 * back into its ParentVM.GetItems to fetch its own children the first time it is expanded. When an
 * initial path is given, SetLastSelectedPath walks down the tree, expanding and so loading each
 * node on the way, until it reaches the node with that exact DN. Selecting an item pushes it into
 * the view model's SelectedItem, which OKCommand copies into SelectedResult before closing Hwnd.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Cyverex.PolicyManagerUI.Properties;
using System.Windows.Input;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog
{
    /// <summary>
    /// Attached property that lets an Image's Source be given as a resource key rather than as an
    /// image.
    /// </summary>
    public class IconExtensions
    {
        /// <summary>
        /// Defaults to null, and each change of value runs SourcePropertyAdaptorChanged.
        /// </summary>
        public static readonly DependencyProperty SourcePropertyAdaptorProperty =
            DependencyProperty.RegisterAttached("SourcePropertyAdaptor", 
                typeof(object), typeof(IconExtensions),
                new PropertyMetadata(null, SourcePropertyAdaptorChanged));

        private static void SourcePropertyAdaptorChanged
            (DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((FrameworkElement)obj).SetResourceReference(Image.SourceProperty, args.NewValue);
        }

        public static void SetSourcePropertyAdaptor(Image element, object value)
        {
            element.SetValue(SourcePropertyAdaptorProperty, value);
        }
        public static object GetSourcePropertyAdaptor(Image element)
        {
            return element.GetValue(SourcePropertyAdaptorProperty);
        }

    }

    /// <summary>
    /// One node of the container tree, which loads its children lazily through ParentVM.
    /// </summary>
    public class OUBrowserTreeItem: VMBase
    {
        public OUBrowserDialogViewModel ParentVM { get; set; }
        public bool ItemsLoaded { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// False until the children have been loaded, so an unexpanded node is not reported as a
        /// leaf; it becomes true only once a load gave null or an empty collection.
        /// </summary>
        public bool NoChilds
        {
            get
            {
                return ((this.ItemsLoaded) && ((this.Children == null) || (this.Children.Count == 0)));
            }
        }

        private bool _itemExpanded = false;
        public bool IsExpanded
        {
            get
            {
                return _itemExpanded;
            }
            set
            {
                _itemExpanded = value;

                // ItemsLoaded is set before the fetch, so the load runs at most once per item.
                // Children assigned beforehand are kept and not fetched. ParentVM must be set
                // whenever a node without Children is expanded.
                if (_itemExpanded && !this.ItemsLoaded)
                {
                    this.ItemsLoaded = true;
                    if (Children == null)
                    {
                        Children = ParentVM.GetItems(ObjectDn);
                    }
                    Notify(() => Children);
                    Notify(() => this.NoChilds);
                }
                Notify(() => IsExpanded);
            }
        }

        private bool _itemSelected = false;
        public bool ItemSelected
        {
            get
            {
                return _itemSelected;
            }
            set
            {
                _itemSelected = value;
                // Only selecting is pushed to the view model; deselecting leaves
                // ParentVM.SelectedItem as it was.
                if (_itemSelected)
                {
                    if (ParentVM != null)
                    {
                        ParentVM.SelectedItem = this;
                    }
                }
                Notify(() => ItemSelected);
            }
        }

        public string ObjectClass { get; set; }
        /// <summary>
        /// Maps ObjectClass, ignoring case, to an icon resource key; null or any other class falls
        /// back to "browserContainer".
        /// </summary>
        public string ObjectIcon
        {
            get
            {
                if (String.Compare(ObjectClass, "domainADLDS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return "browserADLDS";
                }
                else if (String.Compare(ObjectClass, "domainDNS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return "browserDomain";
                }
                else if (String.Compare(ObjectClass, "organizationalUnit", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return "browserOU";
                }
                return "browserContainer";
            }
        }

        public string ObjectDn { get; set; }
        public ObservableCollection<OUBrowserTreeItem> Children { get; set; }
    }

    /// <summary>
    /// Snapshot of the chosen node's values, filled by OKCommand.
    /// </summary>
    public class OUBrowserDialogResult
    {
        public string Dn { get; set; }
        public string DisplayName { get; set; }
        public string ObjectClass { get; set; }
    }

    public partial class OUBrowserDialogViewModel: VMBase
    {
        public Window Hwnd { get; set; }

        public bool SuccessResult { get; set; }
        public OUBroserModeEnum OUBroserMode { get; set; }
        public string InitialPath { get; set; }
        public OUBrowserTreeItem SelectedItem { get; set; }
        public OUBrowserDialogResult SelectedResult { get; set; }

        /// <summary>
        /// Returns the containers under rootDN, with string.Empty meaning the top level, as
        /// collapsed, unselected items whose ParentVM is this view model. Any exception is caught,
        /// so the caller gets whatever items were added before it, possibly none, but never null.
        /// IsExpanded = false in the initializer does not trigger a load, because only true loads.
        /// </summary>
        public ObservableCollection<OUBrowserTreeItem> GetItems(string rootDN)
        {
            ObservableCollection<OUBrowserTreeItem> objRes = new ObservableCollection<OUBrowserTreeItem>();

            try
            {
                if (rootDN == string.Empty)
                {
                    
                    foreach (EnumeratedADObject item in CommunicationManager.BrowseADContainers(rootDN, OUBroserMode ))
                    {
                        objRes.Add(new OUBrowserTreeItem
                        {
                            ParentVM = this,
                            DisplayName = item.DisplayName,
                            ObjectClass = item.ObjectClass,
                            ObjectDn = item.Dn,
                            IsExpanded = false,
                            ItemSelected = false
                        });
                    }
                }
                else
                {
                    foreach (EnumeratedADObject item in CommunicationManager.BrowseADContainers(rootDN, OUBroserMode))
                    {
                        objRes.Add(new OUBrowserTreeItem
                        {
                            ParentVM = this,
                            DisplayName = item.DisplayName,
                            ObjectClass = item.ObjectClass,
                            ObjectDn = item.Dn,
                            IsExpanded = false,
                            ItemSelected = false
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
            return objRes;
        }

        public CommunicationMgr CommunicationManager { get; set; }

        /// <summary>
        /// CommunicationManager has to be assigned before GetItems runs, since GetItems browses
        /// through it.
        /// </summary>
        public OUBrowserDialogViewModel(OUBroserModeEnum mode, string initPath) : base()
        {
            OUBroserMode = mode;
            InitialPath = initPath;
            CommunicationManager = RootNode.GetRootNode().CommunicationManager;

            Items = GetItems(string.Empty);
            if (!String.IsNullOrWhiteSpace(initPath) && (Items != null))
            {
                // Expanding along the path loads each level through GetItems on the way down.
                var selectedItem = SetLastSelectedPath(InitialPath, Items);
                if (selectedItem != null)
                {
                    // Setting ItemSelected already assigns SelectedItem through ParentVM; the
                    // explicit assignment and notifications refresh bindings that read
                    // SelectedItem.
                    selectedItem.ItemSelected = true;
                    SelectedItem = selectedItem;
                    Notify("SelectedItem");
                    Notify("");
                }
            }

        }
        /// <summary>
        /// Depth-first search for the node whose DN equals inPath exactly, descending into every
        /// child that lies on the path. Example: for "OU=Sales,DC=corp,DC=local", the child
        /// "DC=corp,DC=local" is expanded, and its child "OU=Sales,DC=corp,DC=local" is returned.
        /// Returns null when nothing matches.
        /// </summary>
        OUBrowserTreeItem SetLastSelectedPath(string inPath, ObservableCollection<OUBrowserTreeItem> childs)
        {
            OUBrowserTreeItem result = null;
            foreach (OUBrowserTreeItem child in childs)
            {
                if (child.ObjectDn == inPath)
                {
                    result = child;
                    break;
                }
                else 
                {
                    // A child is on the path when inPath ends with its DN, ignoring case. In ADLDS
                    // mode, the node whose DN is literally "ADLDS" is always descended into as
                    // well.
                    bool isStartPath= inPath.EndsWith(child.ObjectDn, StringComparison.OrdinalIgnoreCase);
                    if (((OUBroserMode == OUBroserModeEnum.ADLDS) && (child.ObjectDn == "ADLDS")) || isStartPath)
                    {
                        // Expanding loads the children through GetItems, so Children holds a
                        // collection by the time Count is read.
                        child.IsExpanded = true;
                        if (child.Children.Count>0)
                        {
                            // The loop does not stop after descending, so a later sibling that is
                            // also on the path assigns result again.
                            result = SetLastSelectedPath(inPath, child.Children);
                        }
                    }
                }
            }
            return result;
        }

        public ObservableCollection<OUBrowserTreeItem> Items { get; set; }

        /// <summary>
        /// A new command is built on each read. It is enabled only while some node other than the
        /// one with DN "ADLDS" is selected, and Hwnd must be set before it runs.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (SelectedItem == null)
                        return;
                    SelectedResult = new OUBrowserDialogResult { Dn = SelectedItem.ObjectDn, ObjectClass= SelectedItem.ObjectClass, DisplayName = SelectedItem.DisplayName };
                    // Setting DialogResult to true makes ShowDialog return true.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, ()=> { return ( SelectedItem!= null) && (SelectedItem.ObjectDn != "ADLDS"); });
            }
        }

    }
}
