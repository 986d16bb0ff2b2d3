/*
 * Names where an insertion goes: at the top, at the bottom, or at a specific position.
 */
namespace Cyverex.PolicyManagerUI.Dialogs
{
    public enum InsertIntoPosEnum
    {
        AtTheTop,
        AtTheBottom,
        AtTheSpecific
    }
}
