using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI
{
    public class TreeViewEx : TreeView
    {
        #region Constructor

        public TreeViewEx()
        {
            // subscribe to this event as we want to always keep "SelectedItem" in sync (even in cases where user clicks a non-selectable item)
            SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(TreeViewEx_SelectedItemChanged);
        }

        #endregion

        #region SelectedItem Property

        // SelectedItem Dependency Property
        public static readonly DependencyProperty SelectedItemProperty =
                DependencyProperty.Register("SelectedItem", typeof(object), typeof(TreeViewEx),
                                new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                new PropertyChangedCallback(SelectedItemProperty_Changed)));

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        // this event is subscribed so as to always keep SelectedItem property in sync, and not just in cases where
        // TreeViewItem.IsSelected is set to true.
        private void TreeViewEx_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Writing the property back re-enters the change callback, which sets IsSelected on an
            // already selected node and stops there.
            SelectedItem = e.NewValue;
        }

        #endregion

        #region Utility Methods And Event Handlers

        /// <summary>
        /// Runs for changes from code, bindings and clicks alike; an item with no generated
        /// container is left unselected.
        /// </summary>
        private static void SelectedItemProperty_Changed(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            TreeViewEx tree = dependencyObject as TreeViewEx;
            if (tree != null)
            {
                TreeViewItem node = tree.FindItemNode(tree.SelectedItem);
                if (node != null)
                {
                    // if user has clicked a treeviewitem, this "IsSelected" property will already be set, but other cases (such 
                    // as setting SelectedItem property through code...) will need it to be set here.
                    node.IsSelected = true;
                }
            }
        }

        public TreeViewItem FindItemNode(object item)
        {
            TreeViewItem node = null;

            foreach (object i in this.Items)
            {
                node = this.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                if (node != null)
                {
                    // Items are matched by reference, so an equal but distinct object is not
                    // found.
                    if (i == item)
                        break; // ok.. found it!!
                    else
                        node = FindItemNodeInChildren(node, item);

                    if (node != null)
                        break;
                }
            }

            return node;
        }

        protected TreeViewItem FindItemNodeInChildren(TreeViewItem parent, object item)
        {
            if (parent == null)
                return null;

            TreeViewItem node = null;

            // The expanded state is saved so a branch opened only for the search can be closed
            // again when nothing is found under it.
            bool curState = parent.IsExpanded;

            if (!curState)
            {
                parent.IsExpanded = true;

                // Tag marks a node whose containers were already generated; only the first forced
                // expand pays for UpdateLayout, since child containers do not exist until the node
                // is laid out.
                if (parent.Tag == null)
                {
                    parent.UpdateLayout();
                    parent.Tag = 0;
                }
            }

            foreach (object i in parent.Items)
            {
                node = parent.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                if (i == item && node != null)
                {
                    break; // ok.. found it!!
                }
                else
                {
                    // A null or unmatched node is passed down too; the null check at the top of
                    // the recursion makes that return null.
                    node = FindItemNodeInChildren(node, item);
                }

                if (node != null)
                    break;
            }

            if (node == null)
            {
                if (parent.IsExpanded != curState)
                {
                    parent.IsExpanded = curState;
                }
            }

            // if an item is found make sure the final thing is to make each parent expanded so as to
            // ensure that the found node's parent chain is shown expanded.
            if (node != null)
            {
                // Each level on the path back up sets this, so every ancestor of the found node
                // ends up expanded.
                parent.IsExpanded = true;
            }

            return node;
        }

        #endregion


    }
}
