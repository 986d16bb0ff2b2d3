/*
 * Connection details of a request: an id plus the remote and local addresses, ports and local host
 * name.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public class RequestConnectionInfo
	{
		public string Id { get; set; }
		public string RemoteAddress { get; set; }
		public string LocalHostName { get; set; }
		public int RemotePort { get; set; }
		public string LocalAddress { get; set; }
		public int LocalPort { get; set; }
	}
}
