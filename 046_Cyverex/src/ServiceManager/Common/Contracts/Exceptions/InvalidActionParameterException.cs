namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Raised when an action is called with a missing or invalid parameter; carries status 400.
/// </summary>
public class InvalidActionParameterException : BadRequestException
{
    public InvalidActionParameterException(string action, string parameter)
        : base("The parameter '{0}' of the action '{1}' is missing or invalid.", parameter, action)
    {
    }
}
