/*
 * CSS overflow values, including the Initial and Inherit keywords.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum Overflow
{
    Visible,
    Hidden,
    Scroll,
    Auto,
    Initial,
    Inherit
}
