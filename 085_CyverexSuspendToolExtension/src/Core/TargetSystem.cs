/*
 * Kind of directory being targeted, with members Ad and Adlds.
 */
namespace Cyverex.SuspendTool.Extension.Core
{
    public enum TargetSystem
    {
        Ad,
        Adlds,
    }
}
