/*
 * Lists the three button kinds: plain button, submit and reset.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

public enum ButtonType
{
    Button,
    Submit,
    Reset
}
