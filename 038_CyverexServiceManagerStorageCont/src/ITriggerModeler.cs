namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes the trigger.
/// </summary>
public interface ITriggerModeler
{
    /// <summary>
    /// Gets the parent database.
    /// </summary>
    IDatabaseModeler Database { get; }

    /// <summary>
    /// Gets the trigger name.
    /// </summary>
    string TriggerName { get; }

    /// <summary>
    /// Gets the parent table name
    /// </summary>
    string TableName { get; }

    /// <summary>
    /// Gets the operation.
    /// </summary>
    TriggerOperation Operation { get; }
}
