/*
 * Reuses AzureAUItem's Id, Name and Description, and adds no members of its own.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    public class LicenseProfItem : AzureAUItem
    {


        public LicenseProfItem()  
        {
        
        }


    }
}
