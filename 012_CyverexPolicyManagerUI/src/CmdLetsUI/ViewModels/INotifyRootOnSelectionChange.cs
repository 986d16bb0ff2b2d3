/*
 * Callback a selectable day or month item uses to tell its owner which group changed.
 */
namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public interface INotifyRootOnSelectionChange
    {
        void OnSelectionChange(RootUpdateType type);
    }

    public enum RootUpdateType
    {
        Days,
        Days2,
        Months,
        Months2
    }
}
