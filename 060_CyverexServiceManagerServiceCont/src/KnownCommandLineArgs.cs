namespace Cyverex.ServiceManager.Service.Contracts
{

	/// <summary>
	/// Defines known command line arguments.
	/// </summary>
	public static class KnownCommandLineArgs
	{
		/// <summary>
		/// Starts replicate data synchronization after service is started.
		/// </summary>
		public const string SyncStart = "--SyncStart";
		/// <summary>
		/// Starts service in maintenance mode.
		/// </summary>
		public const string Maintenance = "--Maintenance";
		/// <summary>
		/// Defines service maintentance mode duration.
		/// </summary>
		public const string MaintenanceDuration = "--MaintenanceDuration";

		/// <summary>
		/// Forces service to erase-update database structure.
		/// </summary>
		public const string RecreateDatabase = "--RecreateDatabase";

		/// <summary>
		/// Forces service to recreate databases.
		/// </summary>
		public const string RecreateInstance = "--RecreateInstance";
	}
}
