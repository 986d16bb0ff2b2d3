/*
 * Exposes the built-in "configuration" singleton: a configurationRoot created once, when the
 * provider is built, with a fixed well-known id and the installation id from the database
 * metadata.
 */
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Providers;

public class ConfigRootProvider: BaseSingletonProvider
{
	private readonly ILog logger;
	
	/// <summary>
	/// CreateInstance runs while the base constructor arguments are evaluated, before the logger
	/// field is set.
	/// </summary>
	public ConfigRootProvider(ILog logger, IDatabaseMetadata databaseMetadata) : base("configuration", CreateInstance(databaseMetadata))
	{
		this.logger = logger;
	}
	
	private static configurationRoot CreateInstance(IDatabaseMetadata databaseMetadata)
	{
		var instance = new configurationRoot();
		instance.id = WellKnownId.ConfigurationRoot.ToString();
		instance.objectName = "configuration";
		instance.builtIn = true;
		instance.objectType = "cyverex.graph.configurationRoot";
		instance.managedSystemId =databaseMetadata.GetInstallationId();
		return instance;
	}
}
