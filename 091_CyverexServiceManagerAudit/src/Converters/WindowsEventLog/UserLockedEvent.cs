/*
 * Lockout entry that adds the event's TargetDomainName as a callerComputerName property and uses
 * the target user name as its target.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class UserLockedEvent : UserAccountManagementEvent
    {
        public UserLockedEvent(Event evt) : base(evt)
        {
            Properties.Add(new keyValuePair()
            {
                name = "callerComputerName",
                value = evt.Get("TargetDomainName")
            });
        }
        public override string TargetName => this.TargetUserName;
    }
}
