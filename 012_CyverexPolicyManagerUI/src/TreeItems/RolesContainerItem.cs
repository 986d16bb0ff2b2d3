/*
 * Represents a tree node that groups roles. The constructor stores the parent view model and
 * display name, then loads the children: it fetches roles through the parent's communication
 * manager and wraps each one in a RoleItem. The node also builds its breadcrumb path and picks
 * folder icons by whether it is expanded.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System;
using System.Text;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    internal sealed class RolesContainerItem : LeftTreeItem
    {
        public void FillItems()
        {
            // Each call replaces the whole collection, so calling it again reloads the roles
            // instead of appending. If the fetch fails, the error is only traced, and the list
            // stays empty or partly filled.
            Children = new MTObservableCollection<LeftTreeItem>();
            try
            {
                var res = ParentVM.CommunicationManager.GetRoles();
                foreach (var item in res)
                {
                    Children.Add(new RoleItem(ParentVM, item, ParentVM.Hwnd));
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "FillItems>>");
            }
        }

        public RolesContainerItem(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Resources.TreeNodeName_Roles;
            // FillItems reads ParentVM, so it must run after ParentVM is assigned.
            FillItems();
        }

        public override string GetLocationPath()
        {
            var sb = new StringBuilder();
            // The first two segments are fixed, and ItemName supplies the third.
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }

        public override string GetIconName()
        {
            if (IsExpanded)
            {
                return "OpenFolderUser316hp";
            }
            else
            {
                return "ClosedFolderUser316hp";
            }
        }

        /// <summary>
        /// Same choice as GetIconName, returning the large icon names.
        /// </summary>
        public override string GetBigIconName()
        {
            if (IsExpanded)
            {
                return "OpenFolderUser364hp";
            }
            else
            {
                return "ClosedFolderUser364hp";
            }
        }
    }
}
