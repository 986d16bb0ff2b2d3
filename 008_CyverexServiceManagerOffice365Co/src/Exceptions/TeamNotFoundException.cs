/*
 * Graph error with status 404 for a missing team, keeping the requested URL in TeamPath.
 */
using System.Net;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class TeamNotFoundException : MsGraphException
{
    public TeamNotFoundException(string message, string url)
        : base(HttpStatusCode.NotFound, message)
    {
        TeamPath = url;
    }

    public string TeamPath { get; set; }
}
