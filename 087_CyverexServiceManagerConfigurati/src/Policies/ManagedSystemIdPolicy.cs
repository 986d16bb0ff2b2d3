/*
 * Fills in managedSystemId on entities after they are created or read, but never overwrites a
 * value that is already set. The value is the key of the last managedLiveSystem in the request
 * path, or this server's installation id when the path has none. On reads, it runs only when the
 * property is selected, and it also copies the parent's value onto expanded nested objects and
 * collections that lack one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using MoreLinq;

namespace Cyverex.ServiceManager.Configuration.Policies;

internal sealed class ManagedSystemIdPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Installation id of this server's database, the fallback value for managedSystemId.
    /// </summary>
    private readonly string systemId;
    private readonly Microsoft.OData.Edm.IEdmEntityType managedLiveSystemType;

    public ManagedSystemIdPolicy(
        ILog logger,
        IDatabaseMetadata databaseMetadata,
        ISchema schema)
        : base(logger, PolicyType.OnDemand, BuiltinPolicyId.ManagedSystemId)
    {
        this.systemId = databaseMetadata.GetInstallationId();
        this.managedLiveSystemType = schema.GetEntityType("cyverex.graph.managedLiveSystem");
    }

    public override Task PostCreateAsync(CreateRequest request)
    {
        // Created entities receive an id whenever they do not already have one, regardless of
        // selection.
        this.SetSystemId(request.CreatedEntity, request.Path);
        return Task.CompletedTask;
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        // Runs only when managedSystemId is explicitly selected or part of the default selection.
        if (this.IsPropertyRequested(request))
        {
            var entity = request.GetResponse().Item;
            this.SetSystemId(entity, request.Path);

            // Update nested entities when requested.
            if (request.Attributes.Expanded.Any())
            {
                // Children inherit the parent's value rather than re-deriving it from the path, so
                // if a parent was read through a managed live system with key A, every expanded
                // child without its own value gets A.
                var systemId = entity.GetManagedSystemId();
                if (!string.IsNullOrEmpty(systemId))
                {
                    foreach (var prop in request.Attributes.Expanded)
                    {
                        var nested = entity.Get(prop);
                        // An expanded property is either a single object or a collection of
                        // objects; in both cases values already present are kept.
                        if (nested is GraphObject nestedObj && !nestedObj.IsValueSet("managedSystemId"))
                        {
                            nestedObj.Set("managedSystemId", systemId, false);
                        }
                        else if (nested is IEnumerable<GraphObject> nestedEnumerable)
                        {
                            nestedEnumerable
                                .Where(c => !c.IsValueSet("managedSystemId"))
                                .ForEach(c => c.Set("managedSystemId", systemId, false));
                        }
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    private bool IsPropertyRequested(ReadRequest request)
    {
        return request.Attributes.IsSelectedOrDefault("managedSystemId");
    }

    private void SetSystemId(GraphObject? entity, IRequestPath requestPath)
    {
        // Skips null entities, such as a create or read that produced nothing.
        if (entity is not null && !entity.IsValueSet("managedSystemId"))
        {
            // Check if the request came from a managed live system and set
            // the managed system id to that of that system. Otherwise set
            // the id to the one of the server.
            var installationId = requestPath.LastKeyByType(this.managedLiveSystemType);
            // If LastKeyByType finds no key of the managedLiveSystem type and returns null, the
            // server's own installation id is used instead.
            entity.Set("managedSystemId", installationId ?? this.systemId, false);
        }
    }
}
