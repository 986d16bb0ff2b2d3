namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

public sealed class SchemaBuilder : ISchemaBuilder
{
    public SchemaBuilder()
    {
    }

    public void RegisterTypes(IModelBuilder modelBuilder)
    {
#if !NET461
        var componentSettingsType = modelBuilder.AddEntity<componentSettings>().Collection
            .Action("restartService");
        componentSettingsType.Parameter<int>("delay").Optional();
        componentSettingsType.Parameter<bool>("maintenance").Optional();
        componentSettingsType.Parameter<int>("maxMaintenanceDuration").Optional();
#endif
        var networkSettingsType = modelBuilder.AddEntity<networkSettings>()
            .Action("generateCertificate");
        networkSettingsType.Parameter<string>("friendlyName").Required();
        networkSettingsType.Parameter<string>("subject").Required();
        networkSettingsType.Parameter<bool>("bind").Optional();
        networkSettingsType.Parameter<bool>("restartService").Optional();
    }

    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }
}
