/*
 * Account event entry that reports the password reset category.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class PasswordResetEvent : AccountEventBase
    {
        public PasswordResetEvent(Event evt) : base(evt)
        {
        }
        public override string Category => EventCategory.PasswordReset; 
    }
}
