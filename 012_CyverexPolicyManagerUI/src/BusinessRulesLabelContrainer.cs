/*
 * Builds a tree folder from the policies of a BusinessRules owner, picked either by an exact label
 * or, in upgrade mode, by whether a reusable query policy needs an upgrade. The constructor sets
 * the mode, owner and label, then calls FillItems, which rebuilds Children from
 * RulesObject.Policies and sorts them with LeftTreeItemComparer. RemoveFixed later prunes an
 * upgrade folder against the shared rules cache. The location path and icon methods read the same
 * flag and label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    public class BusinessRulesLabelContrainer : LeftTreeItem
    {

        MTObservableCollection<LeftTreeItem> _policies = new MTObservableCollection<LeftTreeItem>();



        /// <summary>
        /// When true, FillItems collects upgrade copies instead of label matches, RemoveFixed does
        /// its pruning, and the small icon is always the info folder.
        /// </summary>
        public bool FolderForItemsToUpgrade { get; set; }

        public BusinessRules RulesObject { get; set; }

        private string LabelName { get; set; }

        #region Location Path

        /// <summary>
        /// With a reusable-mode owner named "Rules" and label "Finance" this gives "Home &gt;
        /// Configuration &gt; Web Portal &gt; Rules &gt; Finance"; with no owner it is "Home &gt;
        /// Finance".
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new StringBuilder();            
            sb.Append("Home");
            sb.Append(" > ");
            if (RulesObject != null)
            {
                if (RulesObject.ShowReusableMode)
                {
                    sb.Append("Configuration > Web Portal > ");
                }
                sb.Append(RulesObject.ItemName);
                sb.Append(" > ");
            }
            sb.Append(ItemName);
            return sb.ToString();
        }
        #endregion

        #region Far Fure remove policies that do not have upgrade


        /// <summary>
        /// Does nothing outside upgrade mode; otherwise drops each child that no longer needs an
        /// upgrade or whose base rule id is absent from the rules cache fetched through the parent
        /// view model.
        /// </summary>
        public void RemoveFixed()
        {
            var rules = RootNode.GetAllRulesCache(ParentVM.CommunicationManager);
            // Removals are collected first and applied afterwards, because changing Children while
            // the foreach walks it would break the enumeration.
            var Toremove = new List<LeftTreeItem>();
            if (FolderForItemsToUpgrade)
            {
                if (Children != null && Children.Count > 0)
                {
                    foreach (var item in Children)
                    {
                        var cur = item as PSQueryPolicy;
                        // Upgrade folder children are built by FillItems as PSQueryPolicy copies,
                        // which is why each is cast to that type here.
                        if (!cur.UpgradeRequred() || rules.Find(r => r.RuleId == cur.BaseRule.RuleId) == null)
                        {
                            Toremove.Add(item);
                        }
                    }
                }
                if (Children != null && Toremove.Count > 0)
                {
                    foreach (var rem  in Toremove)
                    {
                        Children.Remove(rem);
                    }
                }
            }
        }
        #endregion





        #region Fill items
        /// <summary>
        /// Children is replaced wholesale, so a refill undoes any earlier pruning by RemoveFixed.
        /// </summary>
        public void FillItems()
        {
            _policies.Clear();
            MTObservableCollection<LeftTreeItem> newGrps = new MTObservableCollection<LeftTreeItem>();

            foreach (var item in RulesObject.Policies)
            {
                if (FolderForItemsToUpgrade)
                {
                    // instance only qery policies that requere upgrade
                    if (item is PSQueryPolicy && (item as PSQueryPolicy).BaseRule.Type == RuleTypeHandleEnum.Reusable && (item as PSQueryPolicy).UpgradeRequred())
                    {                        
                        // A new PSQueryPolicy is built rather than reusing the original item, and
                        // the flag marks it as the upgrade folder instance; the following lines
                        // copy the owner, window, communication manager and parent view model from
                        // the source.
                        PSQueryPolicy psQuery = new PSQueryPolicy((item as PSQueryPolicy).BaseRule, item.ParentVM) { ForUpgradeFolderInsstance = true};
                        
                        psQuery.RulesObject = (item as PSQueryPolicy).RulesObject;
                        psQuery.Hwnd = (item as PSQueryPolicy).Hwnd;
                        psQuery.CommunicationManager = (item as PSQueryPolicy).CommunicationManager;
                        psQuery.ParentVM = (item as PSQueryPolicy).ParentVM;
                        newGrps.Add(psQuery);
                    }
                }
                else
                {
                    var rItem = (item as RetentionPolicy);
                    // The label match is ordinal, so "Finance" does not match "finance"; items
                    // with no label list are skipped.
                    if (rItem.BaseRule.Labels != null &&
                        rItem.BaseRule.Labels.Find(bk => string.Compare(bk, LabelName, System.StringComparison.Ordinal) == 0) !=
                        null)
                    {
                        newGrps.Add(item);
                    }
                }
            }
            var sorter = new LeftTreeItemComparer();
            MTObservableCollection<LeftTreeItem> sorted = new MTObservableCollection<LeftTreeItem>(newGrps.OrderBy(p => p, sorter));
            Children = sorted;
        }
        #endregion

        #region Icon
        /// <summary>
        /// Outside upgrade mode, a label containing "Pre-configured" swaps the plain folder for the
        /// gear icon, open or closed by IsExpanded.
        /// </summary>
        public override string GetIconName()
        {
            if(FolderForItemsToUpgrade)
            {
                return "ClosedFolderInfo16hp";
            }
            if (IsExpanded)
            {
                if (string.IsNullOrWhiteSpace(LabelName) || !LabelName.Contains("Pre-configured"))
                {
                    return "FolderExpanded";
                }
                return "OpenFolderGear16hp";
            }
            if (string.IsNullOrWhiteSpace(LabelName) || !LabelName.Contains("Pre-configured"))
            {
                return "Folder";
            }
            return "ClosedFolderGear16hp";
        }

        /// <summary>
        /// Unlike the small icon, the Pre-configured check comes before upgrade mode here, so it
        /// wins when both apply.
        /// </summary>
        public override string GetBigIconName()
        {
            if (!string.IsNullOrWhiteSpace(LabelName) && LabelName.Contains("Pre-configured"))
            {
                return "ClosedFolderGear64hp";
            }
            if (FolderForItemsToUpgrade)
            {
                return "ClosedFolderInfo48hp";
            }
            return "btnFolder";
        }

        #endregion



        /// <summary>
        /// FillItems runs last because it reads RulesObject and LabelName.
        /// </summary>
        public BusinessRulesLabelContrainer(BusinessRules rulesObject, string labelName, bool folderForItemsToUpgrade = false)
        {
            this.FolderForItemsToUpgrade = folderForItemsToUpgrade;
            RulesObject = rulesObject;
            LabelName = labelName;
            ItemName = LabelName;
            FillItems();
        }



    }
}
