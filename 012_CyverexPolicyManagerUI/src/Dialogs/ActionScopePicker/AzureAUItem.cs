using Cyverex.PolicyManager.Common.Policies;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// component of licenseprofile allowedazau to present on assigned tab
    /// </summary>
    public class AzureAUItem
    {
        /// <summary>
        /// Item shown in a list on the assigned tab; the base type for LicenseProfItem.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public AzureAUItem()
        {
        
        }


    }
}
