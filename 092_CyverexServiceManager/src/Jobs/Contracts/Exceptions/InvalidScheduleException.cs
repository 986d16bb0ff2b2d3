/*
 * Reports an invalid schedule parameter as a bad-request error, inserting the parameter name into
 * a resource message template.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Jobs.Contracts.Exceptions
{
    public class InvalidScheduleException : BadRequestException
	{
		public InvalidScheduleException(string parameter)
			: base(string.Format(Errors.Jobs_InvalidScheduleParameter, parameter))
		{
		}
	}
}
