/*
 * Declares the statistics part of the OData model whose names the policies match on. It adds a
 * statistics singleton, the stats function on historyRecord collections, historyStats on the root,
 * a counters entity set with rebuild actions, and a reset action on performance counter
 * collections. OnPostBuild then adds protectionStats by hand as a bound function on statisticsRoot
 * that returns managedSystemObjects.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics
{
	public sealed class SchemaBuilder : ISchemaBuilder
	{
		#region Public methods

		public void RegisterTypes(IModelBuilder modelBuilder)
		{
			var rootType = modelBuilder.AddSingleton<statisticsRoot>("statistics");

			var statsAction = modelBuilder.AddEntity<historyRecord>()
				.Collection.Function("stats");
			// Both parameters are optional; the action policy reads a missing one as 0.
			statsAction.Parameter<int>("days").Optional();
			statsAction.Parameter<string>("timeZone").Optional();
			statsAction.Returns<statsReport>();

			var historyStatsAction = rootType.Function("historyStats");
			historyStatsAction.Parameter<int>("days").Optional();
			historyStatsAction.Parameter<int>("timeZone").Optional();
			historyStatsAction.Returns<statsReport>();

			// Counter actions.
			var countersType = modelBuilder.AddEntitySet<statisticsCounter>("counters");
			// rebuild is bound both to the whole set and to a single counter.
			countersType.Collection.Action("rebuild");
			countersType.Action("rebuild");

			var licenseType = modelBuilder.AddEntity<licenseCounter>();
			var protectedType = modelBuilder.AddEntity<protectedItemsCounter>();

			var performanceType = modelBuilder.AddEntity<performanceCounter>();
			performanceType.Collection.Action("reset");
		}

		public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
		{
			var statisticsType = model.GetEntityType<statisticsRoot>();

			var returnType = new EdmComplexTypeReference(model.GetComplexType("cyverex.graph.managedSystemObjects"), isNullable: true);
			var function = new EdmFunction("cyverex.graph",
				"protectionStats",
				returnType,
				isBound: true,
				entitySetPathExpression: null,
				isComposable: false);

			var stringType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), isNullable: true);
			// For a bound function the first parameter is the binding one, here a non-nullable
			// statisticsRoot.
			function.AddParameter("bindingParameter", new EdmEntityTypeReference(statisticsType, false));
			// systemId is nullable, matching the policy passing null when it is absent.
			function.AddParameter("systemId", stringType);
			model.AddElement(function);
		}

		#endregion
	}
}
