/*
 * Runtime variable container: typed get, set, get-or-add and remove by name, expansion of a
 * template either to text or to formatted and raw values, name listing, reloading, and copying
 * into another container or cloning.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Implements a runtime variable container.
	/// </summary>
	public interface IVariables
	{
		object Get(string name);
		T Get<T>(string name);
		void Set<T>(string name, T value);
		T GetOrAdd<T>(string name, T value);
		void Remove(string name);
		Task<string> ExpandAsync(string value, VariableFormatOptions options = null, IVariableFormatter customFormatter = null);
		Task<VariableValues> ExpandValuesAsync(string value, VariableFormatOptions options, IVariableFormatter customFormatter = null);
		IEnumerable<string> GetNames();
		Task ReloadAllAsync();
		void Copy(IVariables target);
		IVariables Clone();
	}
}
