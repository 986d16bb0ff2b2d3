namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// None is 0, so an unset state reads as stopped; Failed marks a fatal error.
	/// </summary>
	public enum ApplicationState
	{
		/// <summary>
		/// Service is stopped.
		/// </summary>
		None,
		/// <summary>
		/// Service is in starting state.
		/// </summary>
		Starting,
		/// <summary>
		/// Service is in running state.
		/// </summary>
		Started,
		/// <summary>
		/// Service is in stopping state.
		/// </summary>
		Stopping,
		/// <summary>
		/// Signals about stopped service.
		/// </summary>
		Stopped,
		/// <summary>
		/// Service is restarting.
		/// </summary>
		Restarting,
		/// <summary>
		/// Fatal error occured.
		/// </summary>
		Failed
	}
}
