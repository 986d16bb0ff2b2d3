namespace Cyverex.ServiceManager.Provider.Contracts
{
	/// <summary>
	/// Defines all the existing configuration collections recognized by the product
	/// Making a public constant in a code duplicates version id to initial id, which 
	/// means we'll never create a new configuration collection with default settings
	/// once the product was released.
	/// </summary>
	public static class SettingId
	{
		/// <summary>
		/// Configuration settings related to user authentication.
		/// </summary>
		public const string Authentication = "9481015A-BD2D-45E8-B913-AD8DA17BB7DC"; 

		/// <summary>
		/// Configuration settings related to anonymous information collected by the product.
		/// </summary>
		public const string Logging = "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D";

		/// <summary>
		/// Configuration settings related to the types explicitly supported by the underlying storages.
		/// </summary>
		public const string Storage = "094781F7-355B-4B95-8452-716CB95380B0";

		/// <summary>
		/// Configuration settings related to the product reporting facility.
		/// </summary>
		public const string Reporting = "44AEB08D-1887-4C9B-8548-CA4A24C191CF";

		/// <summary>
		/// Configuration settings related to the product PowerShell adapter.
		/// </summary>
		public const string PowerShell = "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2";

		/// <summary>
		/// Configuration settings related to the anonymous information collected by the product used by Telemetry. 
		/// </summary>
		public const string Telemetry = "5bb02527-2444-40ff-9fa4-9b95dceb02c8";

		/// <summary>
		/// Configuration settings related to keeping track to all health related actions the product. 
		/// </summary>
		public const string RiskAssessment = "803b0f88-49cd-46f9-8d44-9eadc0b3bc86";

		/// <summary>
		/// Configuration settings related to the product job manager facility.
		/// </summary>
		public const string JobManager = "F6C272E4-75A2-40DB-A083-EF1A845FAD29";

		/// <summary>
		/// Configuration settings related to the product event log modeule.
		/// </summary>
		public const string EventLog = "1EA664A4-0B9F-4665-9372-F3C55EB01D72";

		/// <summary>
		/// Configuration settings related to the product message notification.
		/// </summary>
		public const string Messages = "DB3BDEEE-6D67-4BBC-84A5-F74C6135C410";

		/// <summary>
		/// Configuration settings related to the product performance counters.
		/// </summary>
		public const string PerfCounters = "DF5FF469-AA36-4AE4-B2C2-82051AD62CE2";

		/// <summary>
		/// Configuration settings related to the network component.
		/// </summary>
		public const string Network = "88C035A4-0E02-498C-9118-C9689B2F3E83";

		/// <summary>
		/// Configuration settings related to the product update service.
		/// </summary>
		public const string ProductUpdate = "94879ed3-98d2-4769-8be2-1d24abf97179";
	}
}
