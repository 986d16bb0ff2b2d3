/*
 * Adds scripts, then runs a function from a named script with parameters.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IScriptEngine
    {
		Task AddScriptAsync(ShellScript script);

		Task<IEnumerable<IShellObject>> ExecuteScriptAsync(string name, string function, IDictionary<string, object> parameters);
	}
}
