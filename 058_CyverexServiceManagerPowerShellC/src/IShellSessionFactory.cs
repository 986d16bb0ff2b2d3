/*
 * Creates sessions: local ones with optional initial scripts, ones for a named computer, or cloud
 * ones from a URI and configuration name.
 */
using System.Net;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IShellSessionFactory
    {
		Task<IShellSession> CreateAsync(IEnumerable<ShellScript> initialScripts = null);

		Task<IShellSession> CreateAsync(string computer, NetworkCredential credential = null);

		Task<IShellSession> CreateCloudAsync(Uri uri, string configurationName, NetworkCredential credential);
	}
}
