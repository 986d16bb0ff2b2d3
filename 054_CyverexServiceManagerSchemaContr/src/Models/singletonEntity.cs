namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Represents singleton entity.
/// </summary>
public abstract class singletonEntity : entity
{
}
