/*
 * Schema builder that registers no types. After the model is built, it adds the URI functions
 * "band" and "bor" to OData's process-wide custom function table. Each takes an untyped value and
 * a non-nullable Int64 and returns a non-nullable Boolean.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Schema
{
	internal sealed class GeneralSchemaBuilder : ISchemaBuilder
	{
		private readonly ILog _logger;

		/// <summary>
		/// Standard constructor
		/// </summary>
		public GeneralSchemaBuilder(ILog logger)
		{
			EnsureThat.EnsureArg.IsNotNull(logger, nameof(logger));
			_logger = logger;
		}

		public void RegisterTypes(IModelBuilder modelBuilder)
		{
		}

		public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
		{
			var signature = new FunctionSignatureWithReturnType(EdmCoreModel.Instance.GetBoolean(false), EdmCoreModel.Instance.GetUntyped(), EdmCoreModel.Instance.GetInt64(false));
			CustomUriFunctions.AddCustomUriFunction("band", signature);
			CustomUriFunctions.AddCustomUriFunction("bor", signature);
		}
	}
}
