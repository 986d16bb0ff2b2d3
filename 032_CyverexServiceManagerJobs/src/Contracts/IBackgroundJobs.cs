using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager background jobs.
/// </summary>
public interface IBackgroundJobs
{
		/// <summary>
		/// Takes the native id returned by Enqueue; the result reports whether the stop happened.
		/// </summary>
		bool Stop(string nativeJobId);
		string Enqueue(Expression<Func<Task>> entryPoint);
		/// <summary>
		/// Both overloads return the native id of the queued job.
		/// </summary>
		string Enqueue(Expression<Func<Task>> entryPoint, rulePriority priority);
}
