/*
 * Selects which report is meant: suspension or undo of suspension.
 */
namespace Cyverex.SuspendTool.Extension.Core
{
    public enum ReportType
    {
        SuspendReport,
        UndoSuspendReport
    }
}
