/*
 * Names the user or app identity that started an audited activity.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class ActivityInitiator
    {
        public UserIdentity User { get; set; }
        public AppIdentity App { get; set; }
    }
}
