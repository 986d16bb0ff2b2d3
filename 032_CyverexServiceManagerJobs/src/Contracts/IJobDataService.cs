/*
 * Declares a store of named values kept per native job id, or per native job id and action id,
 * plus reads of run-time data, the next execution time and native job state.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job data service.
/// </summary>
public interface IJobDataService
{
		void SetJobData(string nativeJobId, string name, object value);
		T? GetJobData<T>(string nativeJobId, string name);
		/// <summary>
		/// Takes a job id rather than a native job id, and returns a sequence of values rather than
		/// a single one.
		/// </summary>
		IEnumerable<T> GetJobActionsData<T>(string jobId, string name);

		void SetActionData(string nativeJobId, string actionId, string name, object value);
		T? GetActionData<T>(string nativeJobId, string actionId, string name);

		T? GetLastActionData<T>(string jobId, string name);

		JobRunTimeData GetRunTimeData(string jobId);
		void ResetRunTimeData(string nativeJobId);

		DateTime? GetJobNextExecution(string jobId);

		NativeJobState GetNativeStateData(string nativeJobId);
}
