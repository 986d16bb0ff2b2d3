using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// One entry of the JSON reply of the Office 365 reusable action run with ExecuteActionID
    /// GetAdminUnits: success flag, error text and the tenant's administrative units.
    /// </summary>
    public class ResposeItem
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public List<AdminUnitEntry> AllAdminUnits { get; set; }

        public class AdminUnitEntry
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
        }
    }
}
