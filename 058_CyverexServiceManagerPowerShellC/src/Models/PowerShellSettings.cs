/*
 * Connection options for local and cloud PowerShell sessions, covering timeouts, retry counts,
 * authentication, port and SSL checks.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Models
{
	public sealed class PowerShellSettings
	{
		/// <summary>
		/// Defaults to five seconds, while every other timeout here starts at zero.
		/// </summary>
		public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

		public TimeSpan IdleTimeout { get; set; }

		public TimeSpan OperationTimeout { get; set; }

		public int MaxConnectionRetryCount { get; set; }

		/// <summary>
		/// The only flag that starts true; all the other flags start false.
		/// </summary>
		public bool UseTrustedHosts { get; set; } = true;

		public int Authentication { get; set; }

		public int Port { get; set; }

		public bool UseSSL { get; set; }

		public bool SkipCACheck { get; set; }

		public bool SkipCNCheck { get; set; }

		public bool SkipRevocationCheck { get; set; }

		public bool IncludePortInSPN { get; set; }

		#region Cloud Settings

		public TimeSpan CloudConnectTimeout { get; set; }

		public TimeSpan CloudOperationTimeout { get; set; }

		public TimeSpan CloudIdleTimeout { get; set; }

		public int CloudMaxConnectionRetryCount { get; set; }

		#endregion
	}
}
