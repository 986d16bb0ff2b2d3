/*
 * Account lockout entry; after the base constructor runs, TargetSid is overwritten from the
 * TargetUserSid field.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class AccountLockoutEvent : AccountEventBase
    {
        public AccountLockoutEvent(Event evt) : base(evt)
        {
            TargetSid = evt.Get("TargetUserSid");
        }

        public override string Category => "Account Lockout";
    }
}
