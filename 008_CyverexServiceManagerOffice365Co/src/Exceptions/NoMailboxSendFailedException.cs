/*
 * Graph error with status 400 and a fixed localized message for a message send that failed.
 */
using System.Net;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class NoMailboxSendFailedException : MsGraphException
{
    public NoMailboxSendFailedException()
        : base(HttpStatusCode.BadRequest, Strings.Office_MessageSendFailed)
    {
    }
}
