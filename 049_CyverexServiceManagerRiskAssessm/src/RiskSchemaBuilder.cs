/*
 * Registers the risk assessment entities in the model. It adds a riskAssessment singleton, the
 * riskAlert entity with its bound actions, and the alert rule entity with one collection-bound
 * action. Entity-bound actions act on a single alert, while collection-bound actions act on the
 * whole entity set. OnPostBuild adds nothing after the model is built.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.RiskAssessment;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.RiskAssessment;

public sealed class RiskSchemaBuilder : ISchemaBuilder
{
    public RiskSchemaBuilder()
    {
    }

    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        modelBuilder.AddSingleton<riskAssessmentRoot>("riskAssessment");

        var riskAlert = modelBuilder.AddEntity<riskAlert>();
        // All three parameters of remediate are optional, and their defaults are given as strings:
        // resolve is true, exclude is false and action is false.
        var remediate = riskAlert.Action("remediate");
        remediate.Parameter<bool>("resolve").Optional().HasDefaultValue("true");
        remediate.Parameter<bool>("exclude").Optional().HasDefaultValue("false");
        remediate.Parameter<string>("action").Optional().HasDefaultValue("false");

        riskAlert.Action("resolveThreat")
            .Parameter<threatResolveOperation>("operation").Required();

        // This action is bound to the collection rather than to one alert, so a single call
        // carries the list of alert ids to resolve.
        riskAlert.Collection.Action("resolveThreats")
            .CollectionParameter<string>("ids").Required();

        riskAlert.Action("dismissThreat")
            .Parameter<threatDismissOperation>("operation").Required();

        var rule = modelBuilder.AddEntity<riskAssessmentAlertRule>();
        // RiskReportPolicy matches this action by name and entity type before it executes.
        rule.Collection.Action("generateThreatsReport");
    }

    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }
}
