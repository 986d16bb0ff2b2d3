/*
 * Account event entry with the user account management category, which the lockout and admin group
 * change entries build on.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class UserAccountManagementEvent : AccountEventBase
    {
        public UserAccountManagementEvent(Event evt) : base(evt)
        {
        }
        public override string Category => EventCategory.UserAccountManagement;
    }
}
