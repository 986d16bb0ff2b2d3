/*
 * Adds the reporting part of the OData model. It declares the media-typed reports entity set with
 * its download function and send action. It adds collection actions on the base entity type for
 * creating reports, querying report jobs and exporting, and a delete action on reportingJob.
 * RegisterTypes calls the three private builders in turn, and OnPostBuild adds nothing.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a concrete implemention of <see cref="ISchemaBuilder" /> that builds report related entities.
/// </summary>
public sealed class ReportingSchemaBuilder : ISchemaBuilder
{
    /// <inheritdoc />
    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        BuildReports(modelBuilder);
        BuildEntity(modelBuilder.AddEntity<entity>(null));
        BuildReportingJob(modelBuilder);
    }

    /// <inheritdoc />
    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }

    private static void BuildEntity(EntityTypeConfiguration<entity> entity)
    {
        // These actions are bound to the collection of the base entity type. createReport,
        // queryReportJob and export each return a job from the "jobs" set rather than a report.
        var createReportAction = entity.Collection.Action("createReport");
        createReportAction.Parameter<softLink>("savedQuery").Optional();
        createReportAction.Parameter<string>("additionalFilter")
            .Optional();
        createReportAction.ReturnsFromEntitySet<job>("jobs");

        var queryReportJobAction = entity.Collection.Action("queryReportJob");
        queryReportJobAction.Parameter<string>("savedQuery").Optional();
        queryReportJobAction.ReturnsFromEntitySet<job>("jobs");

        var exportAction = entity.Collection.Action("export");
        // Callers that omit format get csv; the default is given as the enum name string.
        exportAction.Parameter<reportFileFormat>("format").Optional()
            .HasDefaultValue(reportFileFormat.csv.ToString());
        exportAction.Parameter<string>("filter").Optional();
        exportAction.CollectionParameter<string>("properties").Optional();
        exportAction.Parameter<string>("orderBy").Optional();
        exportAction.Parameter<orderByDirection>("orderDirection").Optional();
        exportAction.ReturnsFromEntitySet<job>("jobs");
        // quickExport is bound to a single entity rather than the collection, and returns the
        // content as a stream.
        entity.Function("quickExport").Returns<Stream>();
    }

    private static void BuildReports(IModelBuilder modelBuilder)
    {
        var reports = modelBuilder.AddEntitySet<report>("reports");
        // Marks report as a media entity, so its content is a stream alongside its properties,
        // which the download function returns.
        reports.MediaType();

        reports.Function("download").Returns<Stream>();
        var sendAction = reports.Action("send");
        // Only recipient is required for send; subject, body and attachmentOption may be omitted.
        sendAction.Parameter<string>("recipient");
        sendAction.Parameter<string>("subject").Optional();
        sendAction.Parameter<string>("body").Optional();
        sendAction.Parameter<attachmentMethod>("attachmentOption")
            .Optional();
    }

    private static void BuildReportingJob(IModelBuilder modelBuilder)
    {
        var deleteAction = modelBuilder.AddEntity<reportingJob>(null).Action("delete");
        // Both flags are optional, so a plain delete call passes neither.
        deleteAction.Parameter<bool>("deleteReportFiles").Optional();
        deleteAction.Parameter<bool>("deleteQuery").Optional();
    }
}
