/*
 * Defines a forbidden exception for a team. It formats Errors.Alert_TeamsForbidden with the
 * account and team, and takes the source system from another status-code exception.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting.Contracts.Exceptions
{
    public class TeamsForbiddenException : ForbiddenException
    {
        /// <summary>
        /// The format arguments are the account first and the team second. Only the inner
        /// exception's SourceSystem is kept; the inner exception itself is not passed on.
        /// </summary>
        public TeamsForbiddenException(string team, string account, StatusCodeException inner) : base(string.Format(Errors.Alert_TeamsForbidden, account, team), inner.SourceSystem)
        {
        }
    }
}
