/*
 * Runs the startup sequence that turns template files and registered modules into the live EDM
 * model. Template types are built first, then each module registers its types and an action type
 * enum is added before the model is built. The shared schema is then initialized with that model,
 * the enum is registered as a schema type and terms are loaded. After that, each module gets a
 * post-build hook with the annotation collector. Finally the element builder is initialized, the
 * schema is reset and annotations are collected from the finished model.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema;

public class SchemaLoader : ISchemaLoader
{
	private readonly ILog logger;
	private readonly ISchema schema;
	private readonly ITermStore termStore;
	private readonly IFactory<ISchemaBuilder> modules;
	private readonly IModelBuilder modelBuilder;
	private readonly ISchemaElementBuilder elementBuilder;
	private readonly IAnnotationCollector annotationCollector;
	private readonly ISchemaTemplateService importService;

	public SchemaLoader(ILog logger, ISchema schema, ISchemaElementBuilder elementBuilder, IAnnotationCollector annotationCollector, ISchemaTemplateService importService, ITermStore termStore, IModelBuilder modelBuilder, IFactory<ISchemaBuilder> modules)
	{
		this.logger = logger;
		this.schema = schema;
		this.modules = modules;
		this.termStore = termStore;
		this.modelBuilder = modelBuilder;
		this.elementBuilder = elementBuilder;
		this.annotationCollector = annotationCollector;
		this.importService = importService;
	}

	public void Load()
	{
		elementBuilder.BuildTemplateTypes(importService.LoadTypes());
		// The module list is fetched once and used for both passes, so the instances that
		// registered types are the ones that later receive OnPostBuild.
		var modules = this.modules.GetInstances();
		foreach (var module in modules)
		{
			module.RegisterTypes(modelBuilder);
		}

		modelBuilder.AddEnumType<Cyverex.ServiceManager.Schema.Contracts.Models.Schema.actionType>("cyverex.schema");
		var model = modelBuilder.Build() as EdmModel;

		schema.Initialize(model);
		elementBuilder.AddSchemaType(model.GetEnumType<Cyverex.ServiceManager.Schema.Contracts.Models.Schema.actionType>());

		// Terms are loaded after the model is built but before any module's OnPostBuild runs, so
		// post-build work already has the term store filled.
		termStore.Load(importService.LoadTerms());
		foreach (var module in modules)
		{
			module.OnPostBuild(model, annotationCollector);
		}

		elementBuilder.Initialize(model);
		schema.Reset();
		annotationCollector.LoadAnnotations(model);
	}
}
