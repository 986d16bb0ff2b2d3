/*
 * Reports a bad-request error for a disabled job, inserting the given job id into a resource
 * message.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Jobs.Contracts.Exceptions
{
	public class JobsDisabledException : BadRequestException
	{
		public JobsDisabledException(string jobId)
			: base(string.Format(Errors.Jobs_Disabled, jobId))
		{
		}
	}
}
