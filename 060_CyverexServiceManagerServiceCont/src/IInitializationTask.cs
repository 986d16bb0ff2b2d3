using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared base for application initialization tasks.
	/// </summary>
	public interface IInitializationTask
	{
		/// <summary>
		/// Gets whether task could be executed in maintenance mode.
		/// </summary>
		bool IsMaintenanceCompatible => false;
		/// <summary>
		/// Initializes application.
		/// </summary>
		Task InitializeAsync() => Task.CompletedTask;
		/// <summary>
		/// Post-initialization task.
		/// </summary>
		Task PostInitializeAsync() => Task.CompletedTask;
	}

}
