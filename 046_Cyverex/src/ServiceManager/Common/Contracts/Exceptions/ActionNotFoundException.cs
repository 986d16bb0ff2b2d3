namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Raised when a provider is asked to run an action it does not have; carries status 404.
/// </summary>
public class ActionNotFoundException : NotFoundException
{
    public ActionNotFoundException() : base("The action was not found.")
    {
    }

    public ActionNotFoundException(string action) : base("The action '{0}' was not found.", action)
    {
    }
}
