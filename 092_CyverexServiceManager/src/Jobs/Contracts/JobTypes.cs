/*
 * Plain settings and state holders for the job manager. They carry defaults and values, but hold
 * no logic.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using MoreLinq;
using System.Linq.Expressions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Jobs.Contracts;
public sealed class JobManagerSettings
{
	/// <summary>
	/// Defaults to true, and the other settings likewise have defaults, so an unbound instance is
	/// still usable.
	/// </summary>
	public bool UseMemoryStorage { get; set; } = true;

	public int WorkersPerCore { get; set; } = 32;

	public int MaxWorkers { get; set; } = 64;

	public TimeSpan ExpirationCheckInterval { get; set; } = TimeSpan.FromSeconds(30.0);

	public int ContinuousJobsRetryPeriod { get; set; } = 480;

	public int ContinuousJobsRetryDelay { get; set; } = 5;
}

/// <summary>
/// Represents a management extension for scheduled jobs.
/// </summary>
public sealed class JobRunTimeData
{
	public string? JobId { get; set; }

	public string? RunningInstanceId { get; set; }

	/// <summary>
	/// Nullable, so an absent next execution is distinguishable from a real time.
	/// </summary>
	public DateTime? NextExecution { get; set; }

	public statsCounter[]? LastStats { get; set; }

	public executionMessage? LastActionMessage { get; set; }
}

/// <summary>
/// Represents a generic native running job information.
/// </summary>
public sealed class NativeJobRunInfo
{
	public string? StateName { get; set; }

	public string? Reason { get; set; }

	public DateTime CreatedDateTime { get; set; }

	public IDictionary<string, string>? Data { get; set; }

	public ruleRunMode? RunMode { get; set; }
}

/// <summary>
/// Ties a job's instance id to its native id and its job id.
/// </summary>
public sealed class RunningJob
{
	public string InstanceId { get; set; }

	public string NativeId { get; set; }

	public string JobId { get; set; }
}
