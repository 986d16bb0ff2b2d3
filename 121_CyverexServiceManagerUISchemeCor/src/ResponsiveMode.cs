/*
 * Six breakpoint sizes, ordered from small to triple extra-large.
 */
namespace Cyverex.ServiceManager.UIScheme.Core;

public enum ResponsiveMode
{
    Small,
    Medium,
    Large,
    XLarge,
    XxLarge,
    XxxLarge
}
