/*
 * Exposes the built-in "system" singleton: a systemRoot created once, when the provider is built,
 * with a fixed well-known id and the installation id from the database metadata.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Providers;

public class SystemRootProvider: BaseSingletonProvider
{
	private readonly ILog logger;
	
	/// <summary>
	/// CreateInstance runs during base constructor argument evaluation, before the logger is
	/// stored.
	/// </summary>
	public SystemRootProvider(ILog logger, IDatabaseMetadata databaseMetadata) : base("system", CreateInstance(databaseMetadata))
	{
		this.logger = logger;
	}
	
	private static systemRoot CreateInstance(IDatabaseMetadata databaseMetadata)
	{
		var instance = new systemRoot();
		instance.id = WellKnownId.SystemRoot.ToString();
		instance.objectName = "system";
		instance.builtIn = true;
		instance.objectType = "cyverex.graph.systemRoot";
		instance.managedSystemId = databaseMetadata.GetInstallationId();
		return instance;
	}
}
