/*
 * Builds the extensions node of a configuration tree from extension content fetched through the
 * parent view model's communication manager. Each entry is matched by id against installed module
 * information. It becomes an ExtensionItem in design mode, otherwise an ExtensionItemLight. The
 * name-sorted items fill both Children and a second collection, ChildrenRight.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    public class ExtensionsContrainer : LeftTreeItem
    {
        string LabelName
        {
            get;
            set;
        }

        public void FillItems()
        {
            var installedExtensions = RootNode.GetModulesInformation(ParentVM.CommunicationManager);
            
            MTObservableCollection<LeftTreeItem> items = new MTObservableCollection<LeftTreeItem>();

            var extDataList = RootNode.GetExtensionContentData(ParentVM.CommunicationManager);
            // A null or empty list leaves items empty, so Children and ChildrenRight end up as
            // empty collections.
            if (extDataList != null && extDataList.Count > 0)
                foreach (var ext in extDataList)
                {
                    // Find returns the first installed entry whose Id equals ExtId under
                    // case-sensitive ordinal comparison, or null if none does.
                    var extInfo = installedExtensions.Find(_ext => { return string.CompareOrdinal(ext.ExtId, _ext.Id) == 0; });
                    // Entries with no installed match get an empty version, an empty description
                    // and an empty command list.
                    if (extInfo == null)
                    {
                        // Extension is not installed
                        if (ParentVM.DesignMode)
                            items.Add(new ExtensionItem(this, ext.FileName, ext.ExtName, ext.Content, "", "", new List<PoShCommand>()) { ExtId = ext.ExtId });
                        else
                            items.Add(new ExtensionItemLight(this, ext.FileName, ext.ExtName, ext.Content, "", "", new List<PoShCommand>()));
                    }
                    else
                    {
                        if (ParentVM.DesignMode)
                            items.Add(new ExtensionItem(this, ext.FileName, ext.ExtName, ext.Content, extInfo.Version ?? "<none>", extInfo.Description, extInfo.Commands) { ExtId = ext.ExtId });
                        else
                            items.Add(new ExtensionItemLight(this, ext.FileName, ext.ExtName, ext.Content, extInfo.Version ?? "<none>", extInfo.Description, extInfo.Commands));
                    }
                }

            // +++ Right node
            var sourceList1 = new MTObservableCollection<LeftTreeItem>(items.OrderBy(p => { return p.ItemName; }));
            // ChildrenRight is a separate collection built from the same sorted items as Children.
            ChildrenRight = new MTObservableCollection<LeftTreeItem>(sourceList1);
            // ---

            Children = sourceList1;
        }

        public MTObservableCollection<LeftTreeItem> ChildrenRight { get; set; }

        /// <summary>
        /// ParentVM must be set before FillItems runs, because FillItems reads its
        /// CommunicationManager and DesignMode.
        /// </summary>
        public ExtensionsContrainer(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = "Extensions";

            FillItems();
        }
        public override string GetIconName()
        {
            // The icon follows the expansion state, so it changes when the node is opened or
            // closed.
            if (IsExpanded)
            {
                return "FolderExpanded";
            }
            else
                return "Folder";
        }

        public override string GetLocationPath()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append("Home");
            strBuilder.Append(" > Configuration > ");
            // With ItemName set by the constructor this yields "Home > Configuration >
            // Extensions".
            strBuilder.Append(ItemName);
            return strBuilder.ToString();
        }
    }

    public class ExtensionItemLight : ExtensionItem
    {
        public ExtensionItemLight(ExtensionsContrainer parentSettingContrainer, string fileName, string extensionName, string content, string version, string descr, List<PoShCommand> commands) : base(parentSettingContrainer, fileName, extensionName, content, version, descr, commands) 
        {

        }
        /// <summary>
        /// Right node
        /// </summary>
        public MTObservableCollection<LeftTreeItem> ChildrenRight
        {
            // Each read builds a new collection holding only this item, so the right pane shows
            // the single extension.
            get
            {
                MTObservableCollection < LeftTreeItem > sourceList1 = new MTObservableCollection<LeftTreeItem>();
                sourceList1.Add(this);
                return sourceList1;
            }
        }
    }
}
