/*
 * Adjusts restore updates and creations of Active Directory objects before they are applied. Both
 * hooks ignore any type that is neither the directory object type nor derived from it. On both
 * paths, clears of non-nullable or required primitive properties are dropped from the update. On
 * update, a changed distinguished name is then re-pointed to the current DN of its parent, which
 * is looked up by parentGUID in the same forest and partition as the backed-up object. Creation of
 * an object whose last backed-up state is hard deleted stops with HardDeletedRestoreException.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Contracts.Exceptions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies.V1;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class AdRestoreHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IQueryFactory queryFactory;
    private readonly IEdmEntityType directoryType;
    private readonly IRequestService requestService;
    private readonly IAnnotationLookup annotationLookup;
    private readonly IDistinguishedNameParser nameParser;

    public AdRestoreHandler(ILog logger, ISchema schema, IQueryFactory queryFactory, IRequestService requestService, IDistinguishedNameParser nameParser, IAnnotationLookup annotationLookup)
    {
        this.logger = logger;
        this.schema = schema;
        this.nameParser = nameParser;
        this.queryFactory = queryFactory;
        this.annotationLookup = annotationLookup;
        this.requestService = requestService;

        // Resolved once and used as the base type in IsEqualOrDerivedFrom, so types derived from
        // it pass the checks as well.
        this.directoryType = schema.GetEntityType("microsoft.ad.directoryObject");
    }

    public async Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (!target.ObjectType.IsEqualOrDerivedFrom(directoryType))
        {
            return;
        }

        UpdateNullables(target, entityUpdate);
        await HandleMoveAsync(target, entityUpdate, context);
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (!target.ObjectType.IsEqualOrDerivedFrom(directoryType))
        {
            return Task.CompletedTask;
        }

        logger.Error($"Creating AD object {target.LastState} Hard deleted: {target.LastState.IsHardDeleted()}");
        // A hard-deleted object is not recreated; the exception carries the object's name from its
        // last backed-up state.
        if (target.LastState.IsHardDeleted())
        {
            throw new HardDeletedRestoreException(target.LastState.GetObjectName());
        }

        UpdateNullables(target, entityUpdate);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Required properties cannot be cleared. Required properties often have some default value when not supplied or cannot be cleared according to the exchange
    /// </summary>
    private void UpdateNullables(RestoreTarget target, EntityUpdate entityUpdate)
    {
        // Names come from the annotation lookup for the full type name and are compared
        // case-insensitively below; ObjectType?. passes null through to the lookup when the type
        // is absent.
        var requiredProps = this.annotationLookup.GetRequiredProperties(target.ObjectType?.FullTypeName());

        foreach (var propertyName in entityUpdate.GetNames())
        {
            // Only clears are examined: any property whose update value is non-null is kept as it
            // is.
            if (entityUpdate.GetValue(propertyName) != null)
            {
                continue;
            }

            var propDef = this.schema.GetProperty(target.ObjectType, propertyName);
            // Properties unknown to the schema for this type are left in the update.
            if (propDef == null)
            {
                continue;
            }
            var type = propDef.Type;
            
            if (type != null && type.IsPrimitive())
            {

                // A clear is dropped when the EDM type is not nullable or the name is among the
                // required properties; for example, clearing a required primitive property removes
                // that entry, so the live value stays unchanged.
                if (!type.IsNullable || requiredProps.Any(a => a.Equals(propertyName, StringComparison.OrdinalIgnoreCase)))
                {
                    logger.Warn($"Ignoring required AD property cleanup. Name: {propertyName} Entity: {target.LastState}");
                    entityUpdate.RemoveValue(propertyName);
                }
            }
        }
    }

    /// <summary>
    /// Update distinguishedName in ChangedProps. Parent must be updated in advance as directory object restore have order dependency
    /// </summary>
    private async Task HandleMoveAsync(RestoreTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // Returns early when the update has no DN, the parent part cannot be parsed, or no
        // parentGUID is set; only then is the parent fetched.
        var dn = entityUpdate.ChangedProps.Get<string>("distinguishedName");
        if (string.IsNullOrEmpty(dn))
        {
            return;
        }

        var expectedParentDN = nameParser.GetParent(dn);
        if (string.IsNullOrEmpty(expectedParentDN))
        {
            this.logger.Warn("Unable to parse DN: " + dn);
            return;
        }

        var expectedParentGuid = entityUpdate.ChangedProps.Get<Guid>("parentGUID");
        // Guid.Empty is what comes back when parentGUID is not in the changed properties, so there
        // is nothing to resolve the parent by.
        if (expectedParentGuid == Guid.Empty)
        {
            return;
        }

        // Forest and partition ids come from the backed-up object's original path, so the parent
        // is looked up by GUID under directoryObjects in that same partition.
        var originalPath = queryFactory.CreatePath(target.LastState.GetOriginalPath());
        var partitionPath = GraphPath.BuildAdEntity(originalPath.GetForestId(), originalPath.GetPartitionId(), "directoryObjects", expectedParentGuid.ToString());

        // Uses the Direct execution flow; a null result means no object with that GUID exists.
        var newParent = await this.requestService.TryGetAsync(partitionPath, flow: Provider.Contracts.Requests.ExecutionFlow.Direct);

        if (newParent != null)
        {
            var name = newParent.Get<string>("distinguishedName");
            if (string.IsNullOrEmpty(name))
            {
                this.logger.Warn("AD parent DN cannot be retrieved");
                return;
            }

            // The parent exists, but its DN differs from the one in the backed-up DN, for example
            // when it was renamed or moved since the backup. The object's DN is then rebuilt under
            // the parent's current DN. The comparison ignores case.
            if (!expectedParentDN.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                var newDN = nameParser.ChangeParent(dn, name);
                this.logger.Warn("Updating AD parent DN. " + expectedParentDN + " > " + name);
                entityUpdate.ChangedProps.Set("distinguishedName", newDN);
            }
            else
            {
                this.logger.Info($"AD parent was found. No DN change. Entity: {newParent}");
            }
        }
        else
        {
            // A missing parent is only reported as a warning; the DN stays as it was in the
            // backup.
            await context.ReportWarningAsync(Resources.Messages.Backup_AdParentMissing, expectedParentDN);
        }
    }
}
