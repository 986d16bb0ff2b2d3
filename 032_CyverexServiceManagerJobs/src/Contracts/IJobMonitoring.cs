/*
 * Declares tracking of which native jobs are running under each recurring job id, with calls to
 * record and remove that link, check running state and read a native job's run history.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager jobs monitoring.
/// </summary>
public interface IJobMonitoring
{
		bool IsRecurringJobRunning(string recurringJobId);
		bool IsJobInstanceRunning(string recurringJobId, string instanceId);
		IEnumerable<string> GetRunningIds(string recurringJobId);
		IEnumerable<string> GetRunningIds();

		IEnumerable<NativeJobRunInfo> GetNativeRunHistory(string nativeJobId);

		bool IsNativeJobRunning(string nativeJobId);

		void SetRunningJobId(string recurringJobId, string nativeJobId);
		void RemoveRunningJobId(string recurringJobId, string nativeJobId);

}
