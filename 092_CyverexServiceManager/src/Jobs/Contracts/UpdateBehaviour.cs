/*
 * Update policy: never, only after a version check, or always.
 */
namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public enum UpdateBehaviour
    {
        Never,

        VersionCheck,

        Always
    }
}
