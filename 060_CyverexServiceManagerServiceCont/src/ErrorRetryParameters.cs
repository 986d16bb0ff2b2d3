/*
 * Describes an error by type, message and extra properties, together with its retry count, power
 * and timeout values.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Service.Contracts
{
	public class ErrorRetryParameters
	{

		public string Type { get; set; }
		public string Message { get; set; }
		public Dictionary<string, object> Props { get; set; }

		public int RetryCount { get; set; }
		public int RetryPower { get; set; }
		public int RetryTimeout { get; set; }
	}
}
