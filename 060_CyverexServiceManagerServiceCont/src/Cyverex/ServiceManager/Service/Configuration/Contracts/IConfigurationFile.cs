namespace Cyverex.ServiceManager.Service.Configuration.Contracts
{
	/// <summary>
	/// Shared interface for the service configuration file.
	/// </summary>
	public interface IConfigurationFile
	{
		/// <summary>
		/// Sets a configuration section.
		/// </summary>
		/// <param name="name">Specifies a section name.</param>
		/// <param name="section">Specifies a section value.</param>
		void Set(string name, object section);
		/// <summary>
		/// Reloads the configuration.
		/// </summary>
		void Reload();
	}
}
