/*
 * When a suspension runs: at once, or at a chosen date.
 */
namespace Cyverex.SuspendTool.Extension
{
    public enum SuspendOptionsEnum
    {
        Immediately,
        SuspendAtDate
    }
}
