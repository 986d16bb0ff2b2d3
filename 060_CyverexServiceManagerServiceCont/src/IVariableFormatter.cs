namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for custom variable formatters.
	/// </summary>
	public interface IVariableFormatter
	{
		/// <summary>
		/// Gets a formatter name.
		/// </summary>
		string Name { get; }
		/// <summary>
		/// Gets a variable value by name.
		/// </summary>
		/// <param name="name">Specifies a variable name.</param>
		object GetValue(string name);
	}
}
