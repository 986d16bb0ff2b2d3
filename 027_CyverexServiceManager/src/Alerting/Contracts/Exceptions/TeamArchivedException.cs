/*
 * Defines a bad-request exception for an archived team, with the message built from the
 * Errors.Alert_TeamArchived resource format and the team name.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting.Contracts.Exceptions
{
    public class TeamArchivedException : BadRequestException
    {
        public TeamArchivedException(string team) : base(string.Format(Errors.Alert_TeamArchived, team))
        {
        }
    }
}
