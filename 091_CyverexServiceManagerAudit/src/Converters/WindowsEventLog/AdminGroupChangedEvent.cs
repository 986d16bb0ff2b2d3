/*
 * Treats an admin group change as a user account management entry whose TargetName is the event's
 * TargetUserName.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class AdminGroupChangedEvent : UserAccountManagementEvent
    {
        public AdminGroupChangedEvent(Event evt) : base(evt)
        {
        }

        public override string TargetName => this.TargetUserName;
    }

}
