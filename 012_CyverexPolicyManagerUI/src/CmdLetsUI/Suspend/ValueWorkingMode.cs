/*
 * Names three value working modes: Expression, ComboboxPV and Object.
 */
namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public enum ValueWorkingMode
    {
        Expression,
        ComboboxPV,
        Object
    }
}
