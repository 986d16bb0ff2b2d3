/*
 * When an undo runs: at once, after a day count, or at a date.
 */
namespace Cyverex.SuspendTool.Extension
{
    public enum UndoSuspendOptionsEnum
    {
        Immediately,
        UndoSuspendInXDays,
        UndoSuspendAtDate
    }
}
