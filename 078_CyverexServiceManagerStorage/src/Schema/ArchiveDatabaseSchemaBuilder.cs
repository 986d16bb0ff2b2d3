/*
 * Registers the archive-database part of the OData model. It adds an archive singleton and a
 * databases entity set with actions to attach, detach, upgrade, make default, add and delete
 * archive databases. OnPostBuild makes no changes to the built model.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Schema;

/// <summary>
///     Represents a schema builder for archive database.
/// </summary>
public sealed class ArchiveDatabaseSchemaBuilder : ISchemaBuilder
{
    /// <inheritdoc />
    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        modelBuilder.AddSingleton<archiveRoot>("archive");

        var databases = modelBuilder.AddEntitySet<archiveDatabase>("databases");

        databases.Action("attachArchive");
        databases.Action("detachArchive");

        // upgradeArchive takes an optional ignoreOwner flag and returns job records from the
        // executionHistory entity set.
        var upgradeAction = databases.Action("upgradeArchive");
        upgradeAction.Parameter<bool>("ignoreOwner").Optional();
        upgradeAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

        databases.Action("makeDefault");

        // addArchive is bound to the collection, not to a single database. Only server and
        // database are required; the credentials, extra parameters and create flag may be left
        // out.
        var addArchive = databases.Collection.Action("addArchive");

        addArchive.Parameter<string>("server").Required();
        addArchive.Parameter<string>("database").Required();
        addArchive.Parameter<bool>("sqlAuthentication").Optional();
        addArchive.Parameter<string>("user").Optional();
        addArchive.Parameter<string>("password").Optional();
        addArchive.Parameter<string>("additionalParameters").Optional();
        addArchive.Parameter<bool>("createMissingDatabase").Optional();

        // delete takes an optional force flag.
        var deleteDatabase = databases.Action("delete");
        deleteDatabase.Parameter<bool>("force").Optional();
    }

    /// <inheritdoc />
    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }
}
