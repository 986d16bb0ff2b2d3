/*
 * Settings for the HTTP.sys server: synchronous I/O, anonymous access, authentication schemes as
 * text, and optional connection and request body limits.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'


namespace Cyverex.ServiceManager.Service.Contracts.Settings
{
	/// <summary>
	/// Defines the settings for configuring the HTTP.sys server.
	/// </summary>
	public sealed class HttpSysSettings
	{
		public bool AllowSynchronousIO { get; set; }

		public bool AllowAnonymous { get; set; }

		public string AuthenticationSchemes { get; set; }

		public long? MaxConnections { get; set; }

		/// <summary>
		/// Only this limit has a non-null default, 30,000,000; MaxConnections starts as null.
		/// </summary>
		public long? MaxRequestBodySize { get; set; } = 30_000_000;
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'
