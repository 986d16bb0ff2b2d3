using System.Collections.Generic;
using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    /// <summary>
    /// Picks Azure administrative units (id → display name, description); several may be ticked.
    /// </summary>
    public class SelectAzureAdminUnitsVM : DictionaryPickerVM
    {
        public SelectAzureAdminUnitsVM(ConfigWindowViewModel parentVm, Dictionary<string, KeyValuePair<string, string>> allAUs, List<string> alreadyAdded)
            : base(parentVm, allAUs, alreadyAdded, false)
        {
        }

        public MTObservableCollection<PickItem> AUItems => Items;
    }
}
