/*
 * Snapshot of API availability: an accessibility flag, server version, application state and
 * operating mode, plus message and description text.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public class ApiAccessState
	{
		public bool IsAccessible { get; set; }
		public string ServerVersion { get; set; }
		public ApplicationState State { get; set; }
		public ApplicationOperatingMode OperatingMode { get; set; }
		public string Message { get; set; }
		public string Description { get; set; }
	}
}
