using Cyverex.ServiceManager.Jobs.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job arguments.
/// </summary>
public interface IJobArguments
{
		/// <summary>
		/// Returns the key under which the run parameters were stored.
		/// </summary>
		Task<string> StoreAsync(JobRunParams jobRunParams);
		/// <summary>
		/// When remove is true the stored parameters are taken out as they are read.
		/// </summary>
		Task<JobRunParams> GetAsync(string key, bool remove);
}
