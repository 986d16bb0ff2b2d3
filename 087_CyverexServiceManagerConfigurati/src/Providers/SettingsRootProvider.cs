/*
 * Exposes the built-in "settings" singleton: a settingsRoot created once, when the provider is
 * built, with a fixed well-known id and the installation id from the database metadata.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Providers;

public class SettingsRootProvider: BaseSingletonProvider
{
	private readonly ILog logger;
	
	/// <summary>
	/// CreateInstance runs while the base constructor arguments are evaluated, before the logger is
	/// stored.
	/// </summary>
	public SettingsRootProvider(ILog logger, IDatabaseMetadata databaseMetadata) : base("settings", CreateInstance(databaseMetadata))
	{
		this.logger = logger;
	}
	
	private static settingsRoot CreateInstance(IDatabaseMetadata databaseMetadata)
	{
		var instance = new settingsRoot();
		instance.id = WellKnownId.SettingsRoot.ToString();
		instance.objectName = "settings";
		instance.builtIn = true;
		instance.objectType = "cyverex.graph.settingsRoot";
		instance.managedSystemId = databaseMetadata.GetInstallationId();
		return instance;
	}
}
