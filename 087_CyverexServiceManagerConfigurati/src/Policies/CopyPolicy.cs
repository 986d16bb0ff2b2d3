/*
 * Runs before two on-demand actions and answers them itself. For "copy" on a single entity of the
 * directoryObject type or a type derived from it, it reads the original internally and copies each
 * property not annotated as computed, key or read-only. It then drops builtIn and templateId,
 * names the copy with the given or a generated unique name, and creates it in the original's
 * collection. For "generateName" on a multi-target path, it returns a unique name based on
 * originalName. Both paths set the request result and mark this policy as its handler.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNetCore.Http;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Configuration.Policies;

internal sealed class CopyPolicy : Policy.Contracts.Policy
{
    private readonly HashSet<Microsoft.OData.Edm.IEdmEntityType> configTypes;

    private readonly IRequestService requestService;

    private readonly IAnnotationHelper annotationHelper;

    public CopyPolicy(
        ILog logger,
        ISchema schema,
        IAnnotationHelper annotationHelper,
        IRequestService requestService)
        : base(logger, PolicyType.OnDemand, BuiltinPolicyId.Copy)
    {
        this.requestService = requestService;
        this.annotationHelper = annotationHelper;

        var directoryObjType = schema.GetEntityType("cyverex.graph.directoryObject");
        // Built once at construction, so only entity types present in the schema at that time are
        // recognised; the set includes directoryObject itself.
        this.configTypes = schema.GetEntityTypes().Where(t => t.IsEqualOrDerivedFrom(directoryObjType)).ToHashSet();
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        // Any other action or path shape falls through with no effect.
        if (!request.Path.IsMultiTarget && request.Action == "copy" && this.configTypes.Contains(request.EntityType))
        {
            await this.CopyAsync(request);
        }
        else if (request.Path.IsMultiTarget && request.Action == "generateName")
        {
            await this.GenerateNameAsync(request);
        }
    }

    private async Task CopyAsync(ActionRequest request)
    {
        var name = request.GetParameter<string>("name");
        // The path ends in the action segment, so one removal gives the entity and a second gives
        // its collection.
        var entityPath = request.Path.RemoveLastSegment();
        var origObj = await this.requestService.GetAsync(entityPath.ToString(true), flow: ExecutionFlow.Internal);
        var copy = new GraphObject();
        var origObjType = origObj.GetObjectType();
        foreach (var prop in origObj)
        {
            // "!= true" treats a missing annotation (null) like false, so unannotated properties
            // are copied.
            if (this.annotationHelper.GetBooleanAnnotation(origObjType, prop.Key, Constants.ShortTerms.Computed) != true &&
                this.annotationHelper.GetBooleanAnnotation(origObjType, prop.Key, Constants.ShortTerms.Key) != true &&
                this.annotationHelper.GetBooleanAnnotation(origObjType, prop.Key, Constants.ShortTerms.ReadOnly) != true)
            {
                copy.Set(prop.Key, prop.Value);
            }
        }

        // Cleanup copy
        copy.Remove("builtIn");
        copy.Remove("templateId");

        // A null or empty name parameter falls back to a unique name derived from the original's
        // name.
        if (string.IsNullOrEmpty(name))
        {
            name = await this.requestService.GenerateUniqueNameAsync(entityPath.RemoveLastSegment().ToString(true), origObj.GetName());
        }

        copy.SetName(name);

        // The returned object replaces the local copy, so the result reflects what was actually
        // created.
        copy = await this.requestService.CreateAsync(entityPath.RemoveLastSegment().ToString(true), copy, flow: ExecutionFlow.LogOnly);
        request.SetResult(copy);
        request.SetHandlerId(this.Id);
    }

    private async Task GenerateNameAsync(ActionRequest request)
    {
        var entityPath = request.Path.RemoveLastSegment();
        var sourceName = request.GetParameter<string>("originalName");
        // Rejected before any name lookup is made.
        if (string.IsNullOrEmpty(sourceName))
        {
            throw new BadRequestException(Errors.Provider_SourceNameMissing);
        }

        var generatedName = await this.requestService.GenerateUniqueNameAsync(entityPath.ToString(true), sourceName);
        request.SetResult(generatedName);
        request.SetHandlerId(this.Id);
    }
}
