/*
 * Conflict status error with the three usual exception constructors. Each one fixes the status to
 * HttpStatusCode.Conflict and passes any message and inner exception through to
 * StatusCodeException.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Net;


namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class RelationMixtureException : StatusCodeException
{
    public RelationMixtureException()
        : base(HttpStatusCode.Conflict)
    {
    }


    public RelationMixtureException(string message)
        : base(HttpStatusCode.Conflict, message)
    {
    }


    public RelationMixtureException(string message, Exception innerException)
        : base(HttpStatusCode.Conflict, message, innerException)
    {
    }
}
