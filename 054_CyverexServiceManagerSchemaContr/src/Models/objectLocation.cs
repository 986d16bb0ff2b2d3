namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Represents the position of an object in directory.
/// </summary>
public class objectLocation : softLink
{
}
