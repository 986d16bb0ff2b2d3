namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Defines the flags applicable to history records.
/// </summary>
[Flags]
public enum HistoryRecordFlags
{
    /// <summary>
    /// No record flags specified.  This is a valid value.
    /// </summary>
    none = 0x0,

    /// <summary>
    /// Indicates that this change-event item has been 
    /// successfully written to the event log.  This value
    /// should be specified upon successful Event Log write,
    /// or assumed true upon subsequent completion on
    /// retried write attempt.
    /// </summary>
    changeEventLogWritten = 0x1
}
