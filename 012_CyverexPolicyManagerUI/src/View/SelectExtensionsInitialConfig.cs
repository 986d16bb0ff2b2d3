/*
 * Builds the check list of extensions offered during initial configuration from the settings tree
 * under a RootNode. Only extensions that support being enabled are listed, and each one starts
 * checked according to its current enabled state.
 */
using System.Linq;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    public class SelectExtensionsInitialConfig: LeftTreeItem
    {
        public MTObservableCollection<CheckItems> ExtensionsListItems
        {
            get; set;
        }

        public SelectExtensionsInitialConfig(RootNode rn)
        {
            ExtensionsListItems = new MTObservableCollection<CheckItems>();
            
            foreach (var t in rn.Children)
                if (t is SettingsContrainer)
                {
	                // Only the first ExtensionsConfigContrainer in each settings container is
	                // read, because the loop breaks after one pass.
	                var extnode = t.Children.Where(e => e is ExtensionsConfigContrainer);

					foreach (var ext in extnode)
					{
						foreach( var ex in ext.Children.Where(e => e is ExtSettingsItem))
						{
							var e = ex as ExtSettingsItem;

							// These four extension IDs are left out of the list whatever their
							// state.
							if (e.ExtensionID == "PM.Ext.ADLDS" ||
								e.ExtensionID == "GuardianExt" ||
								e.ExtensionID == "OktaExt" ||
								e.ExtensionID == "GSuiteExt"
							)
								continue;

							if (e.IsSupportExtEnabledFunctionality)
								ExtensionsListItems.Add(
									new CheckItems {Id = e.ExtensionID, Name = e.ItemName, IsChecked = e.IsExtEnabled}
								);
						}
						break;
					}
                }
        }

    }
}
