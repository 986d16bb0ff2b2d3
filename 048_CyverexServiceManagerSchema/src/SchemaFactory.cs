/*
 * Builds a ready schema from an already built EDM model: each Create call makes a new Schema that
 * shares the factory's logger and model helper, initializes it with the given model and returns
 * it.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Schema;

public class SchemaFactory : ISchemaFactory
{
	private readonly ILog logger;
	private readonly IModelHelper modelHelper;

	public SchemaFactory(ILog logger, IModelHelper modelHelper)
	{
		this.logger = logger;
		this.modelHelper = modelHelper;
	}

	public ISchema Create(IEdmModel model)
	{
		var schema = new Schema(logger, modelHelper);
		schema.Initialize(model);
		return schema;
	}
}
