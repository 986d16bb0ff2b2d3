/*
 * Interaction policy that serves the "undelete" action for soft-deleted objects, either Active
 * Directory objects in deleted-objects paths or Office recycle-bin objects. For such objects it
 * finds the managing system's recycleBinPath and runs cyverex.graph.undelete there with the
 * object's key and type name. It returns the restored entity when one comes back. It also hides
 * the undelete toolbar button in action annotations for objects that are not soft-deleted. Both
 * handlers rely on IsSoftDeletedObject deciding the same way for a given path.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
    public sealed class UndeletePolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType adObjType;
        private readonly IManagementSystems managementSystems;
        private readonly IRequestService requestService;


        public UndeletePolicy(ILog                    logger,
                              ISchema                 schema,
                              IRequestService         requestService,
                              IManagementSystems      managementSystems)
                                : base(logger, PolicyType.Interaction, BuiltinPolicyId.Undelete)
        {
            this.managementSystems = managementSystems;
            this.requestService = requestService;
            this.adObjType      = schema.GetEntityType("microsoft.ad.directoryObject");
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // The action name is matched case-insensitively, and every other action passes through
            // untouched.
            if (!StringComparer.OrdinalIgnoreCase.Equals(request.Action, "undelete"))
                return;

            if (!this.IsSoftDeletedObject(request.Path))
            {
                // Live objects return without claiming the handler, leaving the action to the rest
                // of the pipeline.
                this.logger.Info($"Ignoring Undelete action for a live object. {request.Path.RemoveLastSegment()}");
                return;
            }

            // The undelete action identifies the object by its last path key and its entity type's
            // full name; the type name is null when the path has no entity type.
            var actionParams = new Dictionary<string, object>
            {
                { "id", request.Path.LastKey },
                { "objectType", request.Path.EntityType?.FullName() },
            };

            // Execute undelete
            var actionPath = GraphPath.Build(
                    await this.GetRecyleBinPathAsync(request.Path), 
                    "cyverex.graph.undelete");

            var response = await this.requestService.ExecuteActionAsync(actionPath, actionParams, ExecutionFlow.Complete);

            // A non-GraphObject response leaves the result unset, but the handler is still claimed
            // below.
            if (response is GraphObject restoredEntity)
                request.SetResult(restoredEntity);

            request.SetHandlerId(this.Id);
        }

        public override Task PostExecuteAsync(ActionRequest request)
        {
            if (!StringComparer.OrdinalIgnoreCase.Equals(request.Action, "effectiveActionAnnotations"))
                return Task.CompletedTask;

            if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
                return Task.CompletedTask;

            // Only objects that are not soft-deleted lose the toolbar position. A missing undelete
            // annotation is tolerated by the null-conditional.
            if (!this.IsSoftDeletedObject(request.Path))
            {
                var annotation = annotations.GetOperationAnnotation("cyverex.graph.undelete");
                annotation?.Remove(Cyverex.ServiceManager.Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition);
            }

            return Task.CompletedTask;
        }

        private bool IsSoftDeletedObject(IRequestPath path)
        {
            // The AD branch needs both a directoryObject-derived type and a deleted-objects path.
            // Office recycle-bin paths qualify on their own.
            return (path.EntityType.IsEqualOrDerivedFrom(adObjType) && path.IsAdDeletedObjects()) ||
                   path.IsOfficeRecycleBinObject();
        }

        private async Task<string> GetRecyleBinPathAsync(IRequestPath entityPath)
        {
            var systemPath = await this.managementSystems.GetSystemPathByEntityAsync(entityPath.ToString(true));
            var smsObject = await this.requestService.GetAsync(systemPath.ToString());
            // The null-forgiving operator only silences the nullable warning; a missing
            // recycleBinPath still comes back as null.
            return smsObject.Get<string>("recycleBinPath")!;
        }
    }
}
