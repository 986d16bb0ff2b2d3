/*
 * Names the two multi-scope modes: ComboSettings and MultiScoped.
 */
namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public enum MultiScopeModeEnum
    {
        ComboSettings,
        MultiScoped
    }
}
