/*
 * Conflict error for a team that is still being updated, with a fixed localized message and the
 * team URL kept in TeamPath.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;
using Strings = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class OngoingTeamUpdateException : ConflictException
{
    public OngoingTeamUpdateException(string url, ServiceException inner)
        : base(Strings.Office_OngoingTeamUpdate, ExceptionSource.Graph, inner)
    {
        TeamPath = url;
    }

    public string TeamPath { get; set; }
}
