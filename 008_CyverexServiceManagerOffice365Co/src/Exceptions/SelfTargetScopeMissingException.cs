/*
 * Forbidden error with a fixed localized message, built from a Graph failure when the caller
 * cannot update their own authentication methods.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class SelfTargetScopeMissingException : ForbiddenException
{
    public SelfTargetScopeMissingException(ServiceException inner) : 
        base(Strings.Office_CannotUpdateSelfAuthMethods, ExceptionSource.Graph, inner)
    {
    }
}
