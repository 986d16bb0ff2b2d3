/*
 * Builds a tree node that lists the members of one group that carry a given label. The constructor
 * stores the group and label, names the node after the label and then calls FillItems. FillItems
 * filters the group's members by an exact label match, sorts the matches and replaces Children
 * with them. The flag properties read from the group and give false when no group is set.
 * GetLocationPath builds the breadcrumb text from the group and label names.
 */
#region --- using ---
using System.Linq;
using System.Text;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.Windows;
#endregion

namespace Cyverex.PolicyManagerUI
{
    public class GroupsLabelContrainer : LeftTreeItem
    {

        MTObservableCollection<LeftTreeItem> _policies = new MTObservableCollection<LeftTreeItem>();

        public GroupsRules GroupRootObject { get; set; }

        public bool IsDynamicGroup
        {
            get { return GroupRootObject?.IsDynamicGroup ?? false; }
        }
        public bool IsRestrictedGroup
        {
            get { return GroupRootObject?.IsRestrictedGroup ?? false; }
        }


        private string LabelName { get; set; }

        #region Fill items
        public void FillItems()
        {
            _policies.Clear();
            MTObservableCollection<LeftTreeItem> newGrps = new MTObservableCollection<LeftTreeItem>();
            // Each member is treated as a RetentionPolicy and is kept when its base rule's label
            // list holds a string equal to LabelName under case-sensitive ordinal comparison, so
            // "Tax" and "tax" do not match; a member with a null label list is skipped.
            foreach (var item in GroupRootObject.Groups)
            {
                var rItem = item as RetentionPolicy;
                if (rItem.BaseRule.Labels != null && rItem.BaseRule.Labels.Find(bk => string.Compare(bk, LabelName, System.StringComparison.Ordinal) == 0) != null)
                {
                    newGrps.Add(item);
                }
            }

            // Members are ordered by their own default ordering, and members that tie are then
            // placed with runbooks first, since the descending order puts true ahead of false.
            MTObservableCollection<LeftTreeItem> sorted = new MTObservableCollection<LeftTreeItem>(newGrps.OrderBy(p => p ).ThenByDescending(z => z.IsRunbook));
            Children = sorted;
        }
        #endregion

        #region Location Path

        public override string GetLocationPath()
        {
            // For a group named G and a label L this gives "Home > G > L"; with no group it gives
            // "Home > L".
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            if (GroupRootObject != null)
            {
                sb.Append(GroupRootObject.ItemName);
                sb.Append(" > ");
            }

            sb.Append(ItemName);
            return sb.ToString();
        }


        #endregion

        public GroupsLabelContrainer(GroupsRules rulesObject, string labelName)
        {
            // GroupRootObject and LabelName must be set before FillItems runs, because its filter
            // reads both.
            GroupRootObject = rulesObject;
            LabelName = labelName;
            ItemName = LabelName;
            FillItems();
        }

        #region Special Text types

        /// <summary>
        /// The replication warning shows only for restricted groups, and only when this console's
        /// replication role is Secondary.
        /// </summary>
        public override Visibility ShowRGReplWarningControls
        {
            get
            {
                if (ParentVM.ReplicationRole != ReplicationRoleEnum.Secondary)
                {
                    return Visibility.Collapsed;
                }
                if (!IsRestrictedGroup)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool IsFamilyGroup
        {
            get { return GroupRootObject?.IsFamilyGroup ?? false; }
        }

        #endregion

    }
}
