/*
 * Kind of initiator, either a User or a Policy.
 */
namespace Cyverex.SuspendTool.Extension.Core
{
    public enum InitiatorTypes
    {
        User,
        Policy,
    }
}
