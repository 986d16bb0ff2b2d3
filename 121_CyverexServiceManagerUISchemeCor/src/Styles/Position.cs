/*
 * CSS position values, including the Initial and Inherit keywords.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum Position
{
    Static,
    Absolute,
    Fixed,
    Relative,
    Sticky,
    Initial,
    Inherit
}
