namespace Cyverex.ServiceManager.Schema.Contracts.Models;


/// <summary>
/// Template content object.
/// </summary>
public abstract class templateContent : GraphObject
{
}
