/*
 * A serializable record of the chosen target name and the IDs of the selected rules.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard
{
    [Serializable]
    public class StoreNewAdminUnitWizardPreferences
    {
        public string SelectedTarget { get; set; }

        public List<Guid> SelectedRules { get; set; }
    }
}
