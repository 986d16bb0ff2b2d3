namespace Cyverex.ServiceManager.Logging.Contracts;

/// <summary>
/// The Windows event log that change records are written to.
/// </summary>
public interface IChangeEventLog : IEventLog
{
}
