/*
 * Registers the Azure sync parts of the OData model: an azureDeltaSync action on the microsoft.ad
 * msAdPartition entity and on azureSyncConfiguration, two complex types, and two collection
 * actions that create sync configurations. After the EDM model is built, OnPostBuild adds an
 * agents navigation from the cloud sync configuration type to the on-premises agent type, so both
 * type names must already be in the model by then.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.AzureSync
{
	/// <summary>
	/// Creates the directory schema for the Azure AD sync service.
	/// </summary>
	public sealed class SchemaBuilder : ISchemaBuilder
	{
		public SchemaBuilder()
		{
		}


		public void RegisterTypes(IModelBuilder modelBuilder)
		{
			var liveDomain = modelBuilder.AddEntity<msAdPartition>("microsoft.ad");
			
			liveDomain.Action("azureDeltaSync");
			modelBuilder.AddComplexType<azureSyncConnector>();
			modelBuilder.AddComplexType<azureSyncPartition>();

			var syncServer = modelBuilder.AddEntity<azureSyncConfiguration>();
			syncServer.Action("azureDeltaSync");
			syncServer.Collection.Action("addCloudSyncConfiguration").Parameter<softLink>("publishedResource").Required();
			var syncCmd = syncServer.Collection.Action("addAzureADConnectServer");
			syncCmd.Parameter<string>("name").Required();
			syncCmd.Parameter<string>("account").Required();
			syncCmd.Parameter<string>("password").Required();
		}

		public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
		{
			var cloudSync = model.FindType("cyverex.graph.azureADCloudSyncConfiguration") as EdmEntityType;
			var onPremise = model.FindType("microsoft.graph.onPremisesAgent") as EdmEntityType;

			// ContainsTarget false with many-multiplicity makes agents a non-contained list of
			// references, which SyncPolicy answers in PreSearchAsync.
			cloudSync.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo {
				Name = "agents",
				ContainsTarget = false,
				TargetMultiplicity = EdmMultiplicity.Many,
				Target = onPremise,
			});
		}
	}
}
