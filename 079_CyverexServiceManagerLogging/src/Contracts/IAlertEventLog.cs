namespace Cyverex.ServiceManager.Logging.Contracts;

/// <summary>
/// The Windows event log that alerts are written to.
/// </summary>
public interface IAlertEventLog : IEventLog
{
}
