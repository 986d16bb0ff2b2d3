/*
 * Defines a forbidden exception for sending to a team. It formats Errors.Alert_TeamsSendForbidden
 * and takes the source system from another status-code exception.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting.Contracts.Exceptions
{
    public class TeamsSendForbiddenException : ForbiddenException
    {
        /// <summary>
        /// The format arguments here are the team first and the account second, the opposite order
        /// to TeamsForbiddenException.
        /// </summary>
        public TeamsSendForbiddenException(string team, string account, StatusCodeException inner) : base(string.Format(Errors.Alert_TeamsSendForbidden, team, account), inner.SourceSystem)
        {
        }
    }
}
