/*
 * Reports a conflict when a job is already running, placing the job name into a resource message
 * template.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Jobs.Contracts.Exceptions
{
	public class JobAlreadyRunningException :  ConflictException
	{
		public JobAlreadyRunningException(string jobName) :
			base(string.Format(Errors.Jobs_AlreadyRunning, jobName))
		{}
	}
}
