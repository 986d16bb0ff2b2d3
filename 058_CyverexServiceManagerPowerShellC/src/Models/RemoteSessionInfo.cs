/*
 * Describes one remote shell by its id, name, owner, resource URI, client IP, process id, run time
 * and inactivity time.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts.Models
{
	public sealed class RemoteSessionInfo
	{
		public Guid ShellId { get; set; }

		public string Name { get; set; }

		public string Owner { get; set; }

		public string ResourceUri { get; set; }

		public string ClientIP { get; set; }

		public int ProcessId { get; set; }

		public TimeSpan ShellRunTime { get; set; }

		public TimeSpan ShellInactivity { get; set; }
	}
}
