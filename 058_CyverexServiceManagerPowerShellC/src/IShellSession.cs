/*
 * Contract for a disposable PowerShell session that holds variables and runs scripts, commands,
 * pipelines and functions. It also imports remote sessions and opens remote invokers. Results come
 * back as IShellObject sequences, except the Try variant, which wraps its objects or an error in a
 * ShellResult.
 */
using System.Collections;
using System.Net;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IShellSession : IDisposable
	{
		bool IsAvailable { get; }

		bool IsValid { get; }

		int Id { get; }

		string Name { get; }

		void SetVariable(string name, object value);

		object GetVariable(string name);

		IEnumerable<IShellObject> InvokePipeScript(string script);

		IEnumerable<IShellObject> InvokePipeCommand(string command, IDictionary parameters = null);

		IEnumerable<IShellObject> InvokePipeCommand(IEnumerable<PipelineCommand> commands, IEnumerable input = null);

		ShellResult TryInvokePipeCommand(string command, IDictionary parameters = null);

		IEnumerable<IShellObject> InvokeFunction(string scriptName, string function, IEnumerable<string> parameters = null);

		/// <summary>
		/// When omitted, there is no credential and no prefix, and redirection is allowed. Extra
		/// import parameters may be passed as a dictionary.
		/// </summary>
		void ImportRemoteSession(
			string uri,
			string configName,
			NetworkCredential credential = null,
			string prefix = null,
			string authentication = null,
			bool allowRedirection = true,
			IDictionary<string, object> additionalImportParams = null
		);

		void ImportRemoteSession(string computer, TimeSpan connectTimeout, NetworkCredential credential = null);

		/// <summary>
		/// The returned IRemoteInvoke is disposable, and the caller receives it to dispose.
		/// </summary>
		IRemoteInvoke CreateRemoteInvoke(string computer, NetworkCredential credential = null, string sessionNamePrefix = null);

		IEnumerable<IShellObject> InvokeScript(string script);

		IEnumerable<IShellObject> InvokeCommand(string command, IDictionary parameters = null);

		Task<IEnumerable<IShellObject>> InvokeCommandAsync(string command, IDictionary parameters = null);
	}
}
