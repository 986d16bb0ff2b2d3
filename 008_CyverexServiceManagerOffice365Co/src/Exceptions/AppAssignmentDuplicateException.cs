/*
 * Conflict error for an application that is already assigned to a principal.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Strings = Cyverex.ServiceManager.Resources.Errors;


namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class AppAssignmentDuplicateException : ConflictException
{
    /// <summary>
    /// The localized template gets the application as argument 0 and the principal as argument 1.
    /// </summary>
    public AppAssignmentDuplicateException(string principal, string application) : 
        base(String.Format(Strings.Office_AppAlreadyAssigned, application, principal))
    {
    }
}
