/*
 * Wraps the NetApi32 domain join and unjoin calls behind an interface whose methods return
 * Win32Error codes.
 */
using Cyverex.Agent.ForestRecovery.Common.Native;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	public interface INetApi32
	{
		Win32Error NetJoinDomain(string lpServer,
			string lpDomain,
			string lpAccountOU,
			string lpAccount,
			string lpPassword,
			JoinOptions NameType);

		Win32Error NetUnjoinDomain(string lpServer,
			string lpAccount,
			string lpPassword,
			UnJoinOptions fUnjoinOptions);
	}
}
