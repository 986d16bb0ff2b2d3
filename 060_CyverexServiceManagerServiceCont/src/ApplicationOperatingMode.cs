namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Run modes; Normal is 0 and so the default value.
	/// </summary>
	public enum ApplicationOperatingMode
	{
		/// <summary>
		/// Normal operation.
		/// </summary>
		Normal,
		/// <summary>
		/// Default maintenance operation mode.
		/// </summary>
		Maintenance,
		/// <summary>
		/// Application migration state.
		/// </summary>
		Migration,
		/// <summary>
		/// Service software upgrade state.
		/// </summary>
		Upgrade,
		/// <summary>
		/// Service shut down.
		/// </summary>
		Shutdown
	}
}
