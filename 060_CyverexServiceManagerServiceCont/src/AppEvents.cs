namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Provides base application events data.
	/// </summary>
	public class AppEvents
	{
		/// <summary>
		/// Service state.
		/// </summary>
		public ApplicationState State { get; set; }
		/// <summary>
		/// Run mode.
		/// </summary>
		public ApplicationOperatingMode OperatingMode { get; set; }
	}
}
