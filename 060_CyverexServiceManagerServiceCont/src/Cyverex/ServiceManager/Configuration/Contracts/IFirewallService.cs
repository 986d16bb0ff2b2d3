/*
 * Contract for creating a system firewall rule, given a name and one port, that reports its
 * outcome as an asynchronous boolean.
 */
using System.Threading.Tasks;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'

namespace Cyverex.ServiceManager.Configuration.Contracts
{
	/// <summary>
	/// Shared interface for system firewall services.
	/// </summary>
	public interface IFirewallService
    {
		Task<bool> CreateRuleAsync(string name, int port);
	}


}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'
