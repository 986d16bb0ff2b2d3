using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Jobs.Policies;

/// <summary>
/// A policy that sets the object path on job actions and execution records.
/// </summary>
internal sealed class JobPathPolicy : Policy.Contracts.Policy
{
    // Fields
    private readonly Dictionary<IEdmEntityType, string> roots = new();
    private readonly Dictionary<string, string> namedRoots = new();
    private readonly IEdmEntityType executionRecordType;

    /// <summary>
    /// Initializes a new instance of the <see cref="JobPathPolicy"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="jobManagerFactory">The job manager factory.</param>
    public JobPathPolicy(ILog logger, ISchema schema, IJobManagerFactory jobManagerFactory)
        : base(logger, PolicyType.PreAndPost, BuiltinPolicyId.JobPath)
    {
        // The generic execution record type; objects read through it are resolved by their own
        // objectType via namedRoots rather than by the request's entity type.
        executionRecordType = schema.GetEntityType("cyverex.graph.executionRecord");
        foreach (IJobManager jobManager in jobManagerFactory.GetAll())
        {
            IEdmEntityType edmActionType = schema.GetEntityType(jobManager.Traits.ActionType);
            // The first job manager to register a type wins; later managers declaring the same
            // action type keep the earlier root path.
            if (edmActionType != null && !this.roots.ContainsKey(edmActionType))
            {
                _ = this.roots.TryAdd(edmActionType, jobManager.Traits.ActionRootPath);
                _ = this.namedRoots.TryAdd(jobManager.Traits.ActionType, jobManager.Traits.ActionRootPath);
            }

            // This local shadows the executionRecordType field, so the field keeps the generic
            // type loaded above.
            IEdmEntityType executionRecordType = schema.GetEntityType(jobManager.Traits.InstanceType);
            if (executionRecordType != null && !this.roots.ContainsKey(executionRecordType))
            {
                _ = this.roots.TryAdd(executionRecordType, jobManager.Traits.ExecutionRecordRootPath);
                _ = this.namedRoots.TryAdd(jobManager.Traits.InstanceType, jobManager.Traits.ExecutionRecordRootPath);
            }
        }
    }

    /// <summary>
    /// Asynchronously executes before reading an object.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override Task PreGetAsync(GetObjectRequest request)
    {
        this.PrepareRequest(request);
        return base.PreGetAsync(request);
    }

    /// <summary>
    /// Asynchronously executes before searching for objects.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override Task PreSearchAsync(SearchRequest request)
    {
        this.PrepareRequest(request);
        return base.PreSearchAsync(request);
    }

    /// <summary>
    /// Asynchronously executes after reading an object.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override Task PostGetAsync(GetObjectRequest request)
    {
        bool pathSelected = request.Attributes.IsSelectedOrDefault("objectPath");
        if (pathSelected)
        {
            // Only set when objectPath was selected or is part of the default selection; expanded
            // items below are handled regardless of that selection.
            this.SetPath(request.GetResponse().Item, request.Path);
        }

        if (request.Attributes.Expanded.Any())
        {
            var response = request.GetResponse().Item;
            foreach (string prop in request.Attributes.Expanded)
            {
                // An expanded property may hold a single object or a collection; any other value,
                // including null, is left untouched.
                object o = response.Get(prop);
                if (o is GraphObject expandItem)
                {
                    this.SetExpandedPath(expandItem);
                }
                else if (o is IEnumerable<GraphObject> expandItemList)
                {
                    expandItemList.ForEach(a => this.SetExpandedPath(a));
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asynchronously executes after creating an object.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override Task PostCreateAsync(CreateRequest request)
    {
        this.SetPath(request.CreatedEntity, request.Path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asynchronously executes after performing an object modification.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public override Task PostModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest update)
        {
            this.SetPath(update.UpdatedEntity, request.Path);
        }

        return Task.CompletedTask;
    }

    // Sets the path or objectPath on an object, if needed
    private void SetPath(GraphObject entity, IRequestPath path)
    {
        // A path the object already carries is never overwritten, so an explicitly stored
        // objectPath takes precedence over the computed one.
        if (entity == null || entity.IsValueSet("objectPath"))
        {
            return;
        }

        if (this.roots.TryGetValue(path.EntityType, out string root))
        {
            entity.SetObjectPath(root + "/" + entity.GetId());
        }

        // Runs after the type lookup above, so for an execution record whose objectType is
        // registered, the per-type root overrides any root found for the request's entity type.
        if (path.EntityType == this.executionRecordType)
        {
            string objectType = entity.GetObjectType();
            if (!string.IsNullOrEmpty(objectType) && this.namedRoots.TryGetValue(objectType, out root))
            {
                entity.SetObjectPath(root + "/" + entity.GetId());
            }
        }
    }

    // Sets the path or objectPath on an expanded object, if needed
    private void SetExpandedPath(GraphObject entity)
    {
        if (entity == null || entity.IsValueSet("objectPath"))
        {
            return;
        }

        // Expanded items can be of mixed types, so the root is chosen from each item's own
        // objectType rather than from the request.
        string objectType = entity.GetObjectType();
        if (string.IsNullOrEmpty(objectType))
        {
            return;
        }

        if (!this.namedRoots.TryGetValue(objectType, out string root))
        {
            return;
        }

        string id = entity.GetId();
        // With no id the path would end in a bare "/", so the item is left without a path instead.
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        entity.SetObjectPath(root + "/" + id);
    }

    // For POCO entity types, ensure id is selected, since that's what is actually used to calculate the path
    // For execution records, ensure both id and objectType are selected
    private void PrepareRequest(ReadRequest request)
    {
        // Only acts when the caller narrowed the selection; with no explicit selection, id is
        // assumed to be fetched already.
        if (request.Attributes.IsAnySelected &&
            request.Attributes.IsSelectedOrDefault("objectPath") &&
            !request.Attributes.IsSelectedOrDefault("id"))
        {
            if (this.roots.ContainsKey(request.EntityType))
            {
                // The path is root + "/" + id, e.g. root "jobs/actions" and id "42" give
                // "jobs/actions/42", so id must be fetched even if only objectPath was asked for.
                request.Attributes.AddSelected("id");
            }

            if (request.EntityType == this.executionRecordType)
            {
                request.Attributes.AddSelected("id");
                // objectType is what selects the per-type root for execution records, so without
                // it no path could be built after the read.
                request.Attributes.AddSelected("objectType");
            }
        }
    }
}
