/*
 * Account event entry that reports the password change category.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class PasswordChangeEvent : AccountEventBase
    {
        public PasswordChangeEvent(Event evt) : base(evt)
        {
        }
        public override string Category => EventCategory.PasswordChange; 
    }
}
