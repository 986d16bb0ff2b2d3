/*
 * Exposes the "root" singleton, a serviceRoot describing this installation: host name, system id,
 * version, current time zone, and one namespace per singleton in the runtime schema. It also
 * handles the "loadAnnotations" action, which loads annotations into the runtime EDM model,
 * initialises the collector, and then updates the schema service.
 */
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Providers;

public class ServiceRootProvider : BaseSingletonProvider
{
	private readonly ILog logger;
	private readonly ISchemaService schemaService;
	private readonly IAnnotationCollector annotationCollector;

	public ServiceRootProvider(ILog logger, IApplication application, ISchemaService schemaService, ISystemEnvironment systemEnvironment, IAnnotationCollector annotationCollector, ITimeZones timeZones, IDatabaseMetadata databaseMetadata) 
		: base("root", CreateInstance(application, systemEnvironment, databaseMetadata, schemaService.RuntimeSchema, timeZones))
	{
		this.logger = logger;
		this.schemaService = schemaService;
		this.annotationCollector = annotationCollector;
	}
	
	private static singletonEntity CreateInstance(IApplication application, ISystemEnvironment systemEnvironment, IDatabaseMetadata databaseMetadata, ISchema schema, ITimeZones timeZones)
	{
		var installationId = databaseMetadata.GetInstallationId();
		// The namespace list is read from the schema once, when the provider is constructed.
		var namespaces = schema.GetSingletons().Select(item => new serviceNamespace { name = item.Name })
			.ToArray();

		return new serviceRoot
		{
			id = WellKnownId.ServiceRoot.ToString(),
			objectName = "root",
			builtIn = true,
			namespaces = namespaces,
			objectType = "cyverex.graph.serviceRoot",
			managedSystemId = installationId,
			hostName = systemEnvironment.HostName,
			systemId = systemEnvironment.SystemId ?? installationId,
			version = application.Version?.ToString(),
			timezone = timeZones.GetCurrent()
		};
	}

	public override async Task ExecuteAsync(ActionRequest request)
	{
		// Any other action name is ignored without error.
		if (request.Action == "loadAnnotations")
		{
			// The as-cast gives null when the runtime model is not an EdmModel, and EnsureArg then
			// throws rather than passing null on.
			var runTimeModel = schemaService.RuntimeSchema.Model as EdmModel;
			EnsureArg.IsNotNull(runTimeModel);
			annotationCollector.LoadAnnotations(runTimeModel);
			await annotationCollector.InitAsync(runTimeModel);
			// The schema update runs last, after the collector has loaded and initialised
			// annotations for this model.
			await schemaService.UpdateAsync();
		}
	}
}
