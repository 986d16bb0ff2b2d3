/*
 * Wraps a shell result object, reading properties by name with typed defaults, nesting child
 * objects and converting to GraphObject.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IShellObject
	{
		object BaseObject { get; }

		T GetValue<T>(string propName, T defaultValue = default);

		object GetValue(string propName);

		IShellObject GetShellObject(string propName);

		IEnumerable<string> GetPropNames();

		GraphObject ToGraph();
	}
}
