/*
 * A policy that hooks into create, update, delete, get and action requests involving the archive
 * database entity type. Updates and creations that touch attachment or connection details, and
 * deletions of attached or configuration databases, make the archive database service refresh its
 * databases. Deletion is split across two hooks: PreDeleteAsync reads the record while it still
 * exists and stores it as policy data under this policy's Id, and PostDeleteAsync reads it back.
 * Get responses are filled with version, owner and size read from database metadata. Action
 * annotation responses get a default server value or a missing-data message.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Schema;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Policies;

public sealed class ArchiveDatabasePolicy(ILog logger, ISchema schema, IArchiveDatabaseService archiveDatabaseService,
    IRequestService requestService, IDatabaseMetadata databaseMetadata, IEntitySchemaRegistry entitySchemaRegistry)
    : Policy.Contracts.Policy(logger, PolicyType.Action, BuiltinPolicyId.ArchiveDatabasePolicy)
{
    /// <summary>
    /// Resolved once at construction; IsArchiveDatabaseRequest compares each request's entity type
    /// against this instance.
    /// </summary>
    private readonly IEdmEntityType _archiveDatabaseType = schema.GetEntityType("cyverex.graph.archiveDatabase");
    private readonly IArchiveDatabaseService _archiveDatabaseService = archiveDatabaseService;
    private readonly IRequestService _requestService = requestService;
    private readonly IDatabaseMetadata _databaseMetadata = databaseMetadata;
    /// <summary>
    /// Main entity types of every registered ViewEntitySchema; PostExecuteAsync uses them to pick
    /// annotation requests and to match annotation targets.
    /// </summary>
    private readonly IEdmEntityType[] _archiveEnabledTypes = entitySchemaRegistry.GetEntities<ViewEntitySchema>().Select(x => x.MainEntityType).ToArray();

    public override async Task PostModifyAsync(ModifyRequest request)
    {
        
        // Only entity updates count here; other modify request kinds on the archive type do
        // nothing.
        if (IsArchiveDatabaseRequest(request) && request is UpdateEntityRequest ure)
        {
            // A refresh happens only when the update sets at least one of these four properties;
            // an update that sets none of them leaves the service untouched.
            if (ure.Item.IsAnySet([nameof(archiveDatabase.attached),
                    nameof(archiveDatabase.databaseType), nameof(archiveDatabase.name), nameof(archiveDatabase.server)]))
            {
                await _archiveDatabaseService.RefreshArchiveDatabasesAsync();
            }
        }
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (!IsArchiveDatabaseRequest(request))
        {
            return;
        }
        // A new record causes a refresh only when it is created with attached set to true; a
        // detached one is ignored.
        if (request.Item.Get<bool>(nameof(archiveDatabase.attached)))
        {
            await _archiveDatabaseService.RefreshArchiveDatabasesAsync();
        }
    }

    public override async Task PreDeleteAsync(DeleteRequest request)
    {
        if (!IsArchiveDatabaseRequest(request))
        {
            return;
        }
        // The record must be read before deletion, since PostDeleteAsync runs after it is gone and
        // needs its type and attached flag.
        var go = await _requestService.GetAsync<archiveDatabase>(GraphPath.Build([GraphPath.ArchiveDatabases, request.EntityId]));
        GraphObject policyData = new();
        policyData.Set("archive", go);
        request.SetPolicyData(Id, policyData);
    }

    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        if (!IsArchiveDatabaseRequest(request))
        {
            return;
        }
        // If the policy data is absent or is not a GraphObject, go is null and no refresh happens.
        var go = (request.GetPolicyData(Id) as GraphObject)?.Get<archiveDatabase>("archive");
        if (go is not null)
        {
            // Either a configuration database or an attached one leads to a refresh; a detached
            // database of another type does not.
            if (go.databaseType == archiveDatabaseType.configuration || go.attached)
            {
                await _archiveDatabaseService.RefreshArchiveDatabasesAsync();
            }
        }
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (IsArchiveDatabaseRequest(request))
        {
            var attrs = request.Attributes;
            // When any computed attribute is requested, name and databaseType are added to the
            // selection so the item reaching PostGetAsync carries them.
            if (attrs.IsAllOrSelectedAnyOf(nameof(archiveDatabase.databaseVersion), nameof(archiveDatabase.databaseSize),
                nameof(archiveDatabase.owner)))
            {
                attrs.AddSelected(nameof(archiveDatabase.name));
                attrs.AddSelected(nameof(archiveDatabase.databaseType));
            }
        }
       
        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (!IsArchiveDatabaseRequest(request))
        {
            return;
        }
        var archive = request.GetResponse().Item;
        var attrs = request.Attributes;
        if (attrs.IsAllOrSelectedAnyOf(nameof(archiveDatabase.databaseVersion), nameof(archiveDatabase.owner)))
        {
            // Version and owner share one metadata read; if it throws, the error is logged, both
            // stay unset and the get still succeeds.
            try
            {
                var rec = await _databaseMetadata.ReadMetadataRecordAsync(archive.GetDatabaseTargetName());
                if (attrs.IsAllOrSelectedAnyOf(nameof(archiveDatabase.databaseVersion)))
                {
                    // With no metadata record, version falls back to 0 and owner to an empty
                    // string.
                    archive.Set(nameof(archiveDatabase.databaseVersion), rec?.DbVersion ?? 0);
                }
                if (attrs.IsAllOrSelectedAnyOf(nameof(archiveDatabase.owner)))
                {
                    archive.Set(nameof(archiveDatabase.owner), rec != null ? rec.Owner : string.Empty);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed obtaining archive database details", ex);
            }
        }
        if (attrs.IsAllOrSelectedAnyOf(nameof(archiveDatabase.databaseSize)))
        {
            try
            {
                // Size is read in its own try block, so a failure here does not undo version and
                // owner already set.
                var sz = await _databaseMetadata.GetDatabaseSizeAsync(archive.GetDatabaseTargetName());
                archive.Set(nameof(archiveDatabase.databaseSize), sz.RowsUsed.FormatSize());
            }
            catch (Exception ex)
            {
                logger.Error("Failed obtaining archive database size", ex);
            }
        }
    }

    public override Task PostExecuteAsync(ActionRequest request)
    {
        // For effective action annotations on the archive database type, the addArchive action's
        // server parameter gets the metadata's server instance as its default value.
        if (request.IsMatch("effectiveActionAnnotations", _archiveDatabaseType))
        {
            var response = request.GetResponse().Result as List<effectiveAnnotation>;
            if (response is not null)
            {
                var eaaa = response.GetOperationAnnotation("cyverex.graph.addArchive");
                var generalityParameters = eaaa?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
                if (generalityParameters?.Any() is true)
                {
                    // The parameter is matched by name ignoring case, and only the first match is
                    // changed.
                    var subscription = generalityParameters.FirstOrDefault(a => a.GetName().Equals(nameof(archiveDatabase.server), StringComparison.OrdinalIgnoreCase));
                    if (subscription is not null)
                    {
                        try
                        {
                            subscription.Set(ShortTerms.DefaultValue, _databaseMetadata.ServerInstance);
                        }
                        catch (Exception ex)
                        {
                            // A failure is only logged as a warning; the response is returned
                            // without the default.
                            logger.Warn("Failed to set default subscription value. ", ex);
                        }
                    }
                }
            }
        }
        else if (request.IsAnnotationRequest(_archiveEnabledTypes) && request.Path.FirstLiteral == "archive")
        {
            // For annotation requests on archive-enabled types whose path starts with the literal
            // "archive", every annotation whose target equals one of those types' full names,
            // ignoring case, gets the archive missing-data text.
            var response = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
            if (response is not null)
            {
                foreach (var ea in response.Where(x => _archiveEnabledTypes.Any(t => t.FullName().Equals(x.target, StringComparison.InvariantCultureIgnoreCase))))
                {
                    ea.Set(ShortTerms.MissingDataText, Messages.Archive_MissingDataText);
                }
            }
        }
        return Task.CompletedTask;
    }

    private bool IsArchiveDatabaseRequest(Request request)
    {
        // The operands are interface-typed, so == compares references to the schema's entity type
        // object.
        return request.EntityType! == _archiveDatabaseType;
    }
}
