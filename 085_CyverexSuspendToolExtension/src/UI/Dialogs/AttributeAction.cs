/*
 * Dialog attribute actions. Unlike AttrOperation, Clear is 0 and Set is 1.
 */
namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    public enum AttributeAction
    {
        Clear,
        Set
    }
}
