/*
 * Turns changes of a graph record into recorded property changes by handing each request to the
 * first registered change handler that claims it. Each public method first builds or checks its
 * input and returns an empty result when there is nothing to record. It then asks the handlers in
 * registration order through IsResponsibleAsync, passing the change kind and property names, and
 * delegates the work to the one that agrees. For a new record, the change set is made from every
 * property whose value counts as present and whose history is not disabled by annotation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Backup;

internal sealed class RecordChangeProcessor : IRecordChangeProcessor
{
    private readonly ILog logger;
    private readonly IChangeHandler[] handlers;
    private readonly IAnnotationLookup annotationLookup;

    public RecordChangeProcessor(ILog logger, IAnnotationLookup annotationLookup, IFactory<IChangeHandler> handlers)
    {
        this.logger = logger;
        // Materialized once; array order decides which handler wins when several claim a change.
        this.handlers = handlers.GetInstances().ToArray();
        this.annotationLookup = annotationLookup;
    }

    public async Task<IEnumerable<RecordPropChange>> ProcessModificationAsync(
        IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId)
    {
        // Returning early means an empty change set never reaches handler lookup, so it cannot
        // raise NotFoundException.
        if (!changes.Any())
        {
            return Enumerable.Empty<RecordPropChange>();
        }

        var handler = await this.GetHandlerAsync(PropChangeKind.StructuralUpdate, changes.Select(a => a.Property), entity, setState);
        return await handler.ProcessModificationAsync(changes, entity, setState, correlationId);
    }

    public async Task<IEnumerable<RecordPropChange>> ProcessCreationAsync(GraphObject entity, EntitySetState setState, string correlationId)
    {
        // Each kept property becomes a change whose new value is the stored value. Example: null,
        // [] and a complex value whose properties are all null are dropped, while "" and 0 are
        // kept.
        var changes = entity.Properties
            .Where(prop => this.IsValidCreationValue(entity.Get(prop.Key)) && !this.annotationLookup.IsHistoryDisabled(entity.GetObjectType(), prop.Key))
            .Select(prop => new GraphChange { Property = prop.Key, NewValues = prop.Value })
            .ToArray();

        if (!changes.Any())
        {
            return Enumerable.Empty<RecordPropChange>();
        }

        var handler = await this.GetHandlerAsync(PropChangeKind.StructuralUpdate, changes.Select(a => a.Property), entity, setState);
        return await handler.ProcessCreationAsync(changes, entity, setState, correlationId);
    }

    public async Task<IEnumerable<RecordLinkPropChange>> ProcessLinkChangesAsync(
        LinkChange linkChange,
        IEnumerable<CorrelatedLinkChange> correlatedChanges,
        EntitySetState setState)
    {
        // A missing link change, link info or property name yields no records instead of an
        // exception.
        if (string.IsNullOrEmpty(linkChange?.LinkInfo?.Property))
        {
            return Enumerable.Empty<RecordLinkPropChange>();
        }

        var handler = await this.GetHandlerAsync(PropChangeKind.LinkUpdate, new[] { linkChange.LinkInfo?.Property }, linkChange.Entity, setState);
        return await handler.ProcessLinkChangesAsync(linkChange, correlatedChanges, setState);
    }

    public async Task<IEnumerable<RecordLinkPropChange>> ProcessGeneratedLinkChangesAsync(LinkChange linkChange, EntitySetState setState)
    {
        if (string.IsNullOrEmpty(linkChange?.LinkInfo?.Property))
        {
            return Enumerable.Empty<RecordLinkPropChange>();
        }

        // Same routing as ProcessLinkChangesAsync but with the generated-link kind and no
        // correlated changes, so a different handler may respond.
        var handler = await this.GetHandlerAsync(PropChangeKind.GeneratedLinkUpdate, new[] { linkChange.LinkInfo?.Property }, linkChange.Entity, setState);
        return await handler.ProcessGeneratedLinkChangesAsync(linkChange, setState);
    }

    /// <summary>
    /// Handlers are checked one at a time and awaited in turn, so later handlers are not asked once
    /// one agrees. If none agrees, NotFoundException names the entity.
    /// </summary>
    private async Task<IChangeHandler> GetHandlerAsync(PropChangeKind changeKind, IEnumerable<string> properties, GraphObject entity, EntitySetState setState)
    {
        foreach (var handler in this.handlers)
        {
            if (await handler.IsResponsibleAsync(changeKind, properties, entity, setState))
            {
                return handler;
            }
        }

        throw new NotFoundException($"Unable to process change of '{entity?.GetObjectName()}'");
    }

    /// <summary>
    /// Only null, empty arrays and complex values with no non-null property count as absent.
    /// Strings are not arrays here, so an empty string passes.
    /// </summary>
    private bool IsValidCreationValue(object value)
    {
        if (value is null)
        {
            return false;
        }

        // arrays: require at least one element
        if (value is System.Array array)
        {
            return array.Length > 0;
        }

        // complexes: require al least one non-null props
        if (value is not GraphObject complex)
        {
            return true;
        }

        foreach (var prop in complex)
        {
            if (prop.Value != null)
            {
                return true;
            }
        }

        return false;
    }
}
