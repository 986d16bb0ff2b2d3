using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class ExecutionResultExtension
	{
		/// <summary>
		/// Precedence is failure, then warning. Cancelled or skipped count only when every item
		/// has that value, and any other mix gives success. For example, {success, cancelled} gives
		/// success, while {cancelled, cancelled} gives cancelled.
		/// </summary>
		public static executionResult ConsolidateResults(this IEnumerable<executionResult> results)
		{
			if (results == null || !results.Any())
			{
				// An empty or null input gives the enum's default value, not an explicit "no
				// result".
				return default(executionResult);
			}

			// Failure
			if (results.Contains(executionResult.failure))
			{
				return executionResult.failure;
			}

			// Warning
			if (results.Contains(executionResult.warning))
			{
				return executionResult.warning;
			}

			// Cancelled 
			if (results.All(c => c == executionResult.cancelled))
			{
				return executionResult.cancelled;
			}

			// No execution, no action because condition evaluated false
			if (results.All(c => c == executionResult.skipped))
			{
				return executionResult.skipped;
			}

			// Success
			return executionResult.success;
		}

		public static executionResult ConsolidateResults(params executionResult[] results)
		{
			return results.ConsolidateResults();
		}

		public static severity ToSeverity(this executionResult result)
		{
			switch (result)
			{
				case executionResult.success:
					return severity.informational;
				case executionResult.warning:
					return severity.warning;
				case executionResult.failure:
					return severity.error;
				// Cancellation is reported at error severity, the same as a failure.
				case executionResult.cancelled:
					return severity.error;
				case executionResult.skipped:
					return severity.informational;
				default:
					// Any value not listed here maps to the default severity.
					return default(severity);
			}
		}
	}
}
