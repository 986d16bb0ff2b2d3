using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Dialogs.LicenseProperties;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The licences node: the licence of each extension as the service reports it, and the details of the
    /// selected one.
    /// </summary>
    public class LicensesItem : LeftTreeItem
    {
        private LicenseExtensionInfoEx _selectedItem;

        public LicensesItem(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = "Licenses";
        }

        public MTObservableCollection<LicenseExtensionInfoEx> Items { get; } = new MTObservableCollection<LicenseExtensionInfoEx>();

        public LicenseExtensionInfoEx SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                Notify(nameof(SelectedItem));
            }
        }

        /// <summary>Reads the licences from the service again.</summary>
        public override void Update()
        {
            Items.Clear();
            foreach (var info in (ParentVM.CommunicationManager.GetExtLicensesInfo() ?? new System.Collections.Generic.List<PolicyManager.Common.LicenseExtensionInfo>()).OrderBy(l => l.ExtName))
            {
                Items.Add(new LicenseExtensionInfoEx(info));
            }
            base.Update();
        }

        public override Visibility RefreshVisibility
        {
            get { return Visibility.Visible; }
        }

        public ICommand LicenseDetails
        {
            get
            {
                return new RCommand(() =>
                {
                    var dlg = new LicensePropertiesDialog { Owner = ParentVM.Hwnd, DataContext = new LicensePropertiesVM(SelectedItem) };
                    dlg.ShowDialog();
                }, () => SelectedItem != null);
            }
        }

        public override string GetIconName()
        {
            return "License";
        }
    }
}
