/*
 * Graph error with status 400 for a response in an unexpected form.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class UnexpectedResponseException : MsGraphException
{
    public UnexpectedResponseException(string message) : base(HttpStatusCode.BadRequest, message)
    {
    }
}
