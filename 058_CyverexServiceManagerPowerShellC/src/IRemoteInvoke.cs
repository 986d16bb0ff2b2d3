/*
 * Disposable handle for running script blocks and copying between source and target on one host,
 * where TryExecute returns a ShellResult holding objects or an error.
 */
using Cyverex.ServiceManager.PowerShell.Contracts.Models;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IRemoteInvoke : IDisposable
	{
		IEnumerable<IShellObject> Execute(string scriptBlock);

		ShellResult TryExecute(string scriptBlock, params object[] arguments);

		IEnumerable<IShellObject> CopyTo(string source, string target);

		IEnumerable<IShellObject> CopyFrom(string source, string target);

		RemoteSessionInfo GetSessionInfo();

		string Host { get; }
	}
}
