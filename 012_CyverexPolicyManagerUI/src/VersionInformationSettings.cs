/*
 * Shows the version information page. Installed modules come from
 * CommunicationManager.GetModulesInfo and extensions from RootNode.GetModulesInformation, and both
 * are loaded in the constructor through FillExt. The refresh command reloads only the modules list
 * and notifies every binding.
 */
using System;
using System.Collections.Generic;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    public class VersionInformationSettings : LeftTreeItem
    {
        public List<PpObjVals> ModulesInstalledList { get; set; }
        public List<VersionObj> ExtensionsInstalledList { get; set; }
        public CommunicationMgr CommunicationManager { get; set; }

        public VersionInformationSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            // The parent must not be null: its CommunicationManager is copied here and used by
            // FillExt immediately after.
            CommunicationManager = ParentVM.CommunicationManager;
            ItemName = Properties.Resources.ItemName_VersionInformation;
            FillExt();
        }

        public override string GetLocationPath()
        {
            var sbPath = new System.Text.StringBuilder();
            // Gives the fixed settings path followed by the localized item name.
            sbPath.Append($"Home > Configuration > Settings > {ItemName}");
            return sbPath.ToString();
        }

        public System.Windows.Input.ICommand ModulesInstalledListRefresh
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    // A null reply becomes an empty list, so the bound list is never null after a
                    // refresh.
                    ModulesInstalledList = CommunicationManager.GetModulesInfo() ?? new List<PpObjVals>();
                    Notify("");
                }), (Func<bool>)(() => !IsBusy));
            }
        }
        public void FillExt()
        {
            ModulesInstalledList = CommunicationManager.GetModulesInfo() ?? new List<PpObjVals>();
            ExtensionsInstalledList = new List<VersionObj>();
            // Each module entry becomes a VersionObj carrying its id, name and version. A null
            // result leaves the extensions list empty.
            var modules = RootNode.GetModulesInformation(null);
            if (modules != null)
            {
                foreach (var m in modules)
                {
                    ExtensionsInstalledList.Add(new VersionObj(ParentVM, m.Id, m.Name, m.Version));
                }
            }
        }
        public string Title { get { return Properties.Resources.ItemName_VersionInformation; } }

        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360033406752";
        }
        public override string GetIconName()
        {
            return "Information16hp";
        }
        public override string GetBigIconName()
        {
            return "Information64hp";
        }
    }
}
