/*
 * Graph error with status 404 for a missing store object.
 */
using System.Net;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class StoreObjectNotFoundException : MsGraphException
{
    public StoreObjectNotFoundException(string message) : base(HttpStatusCode.NotFound, message)
    {
    }
}
