/*
 * Deployment outcome held as an integer error code plus a text reason for a pending reboot.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class deployStatus : GraphObject
    {
        public int errorCode
        {
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }

        public string pendingRebootReason
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
