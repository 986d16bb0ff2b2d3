/*
 * Badge severity levels: ok, warning, critical and informational.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Utilities;

public enum BadgeType
{
    Ok,
    Warning,
    Critical,
    Info,
}
