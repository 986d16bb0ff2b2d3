/*
 * Names six message bar kinds, from informational and success through warnings to error and
 * blocked.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

public enum MessageBarType
{
    Info,
    Error,
    Blocked,
    SevereWarning,
    Success,
    Warning,
}
