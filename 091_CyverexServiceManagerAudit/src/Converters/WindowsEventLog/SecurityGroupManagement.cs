/*
 * Account event entry that reports the security group management category.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class SecurityGroupManagement : AccountEventBase
    {
        public SecurityGroupManagement(Event evt) : base(evt)
        {
        }
        public override string Category => EventCategory.SecurityGroupManagement; 
    }
}
