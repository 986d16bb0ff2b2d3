namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes the operation that fires trigger.
/// </summary>
[Flags]
public enum TriggerOperation
{
    /// <summary>
    /// Trigger is fired on insert opertion.
    /// </summary>
    Insert = 1,

    /// <summary>
    /// Trigger is fired on update opertion.
    /// </summary>
    Update = 2,

    /// <summary>
    /// Trigger is fired on delete opertion.
    /// </summary>
    Delete = 4
}
