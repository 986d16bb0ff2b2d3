namespace Cyverex.ServiceManager.Scripting.Commands;

/// <summary>
/// The -Level of Out-Log; Debug is the default.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
