/*
 * Runs after entities are created. When a history record is created while an action is running, it
 * links the record to that action's producedChanges in action history.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    internal sealed class RecordActionLinkPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IEdmEntityType recordType;
        private readonly IRequestService requestService;
        private readonly IExecutionContextService contextService;

        public RecordActionLinkPolicy(ILog logger, IRequestService requestService, IExecutionContextService contextService, ISchema schema)
            : base(logger, PolicyType.PostCreate, BuiltinPolicyId.RecordActionLink)
        {
            // The history record type is looked up once from the schema and later compared with
            // each request's entity type by reference.
            recordType = schema.GetEntityType("cyverex.graph.historyRecord");
            this.requestService = requestService;
            this.contextService = contextService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType != recordType)
                return;
            // The action comes from the current execution context; creations outside an action, or
            // with an empty action id, are left unlinked.
            var action = contextService.Get()?.ActionContext;
            if (string.IsNullOrEmpty(action?.ActionId))
                return;
            var recordPath = request.CreatedEntity?.GetObjectPath();
            try
            {
                // A failed link is only logged as a warning, so the record creation is not failed
                // by it.
                await requestService.LinkAsync(GraphPath.Build(GraphPath.ActionHistory, action.ActionId, "producedChanges"), recordPath, ExecutionFlow.Recovering);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to link history record {recordPath} to action {action?.ActionId} ", e);
            }
        }
    }
}
