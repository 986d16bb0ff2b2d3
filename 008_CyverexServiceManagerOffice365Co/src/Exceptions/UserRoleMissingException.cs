/*
 * Not-found error for a missing user role, with the role name formatted into a localized message.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class UserRoleMissingException : NotFoundException
{
    public UserRoleMissingException(string role) : base(string.Format(Strings.Office_UserRoleMissing, role))
    { }
}
