/*
 * Hooks historyRecord and eventCategory writes. Any created, updated or deleted category resets
 * the categorizer. Each new history record is given its audit categories and a prediscovery check
 * before it is stored. The two steps for a new record are independent: a failure in either is
 * logged as a warning and stops neither the other step nor the create.
 */
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Audit.Policies
{
    internal sealed class RecordAuditPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType recordType;
        private readonly Microsoft.OData.Edm.IEdmEntityType categoryType;
        private readonly ICategorizer categorizer;
        private readonly IAuditService auditService;

        public RecordAuditPolicy(ILog logger, IAuditService auditService,
                                 ICategorizer categorizer,
                                 ISchema schema)
            : base(logger, PolicyType.System, BuiltinPolicyId.AuditAlerting)
        {
            // Both entity types are resolved once and compared by reference with each request's
            // entity type.
            recordType = (Microsoft.OData.Edm.IEdmEntityType)schema.GetEntityType("cyverex.graph.historyRecord");
            categoryType = (Microsoft.OData.Edm.IEdmEntityType)schema.GetEntityType("cyverex.graph.eventCategory");
            this.categorizer = categorizer;
            this.auditService = auditService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType == categoryType)
            {
                await categorizer.ResetAsync();
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Only entity updates reset the categorizer; other modify requests on categories do
            // not.
            if (request.EntityType == categoryType && request is UpdateEntityRequest)
            {
                await categorizer.ResetAsync();
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == categoryType)
            {
                await categorizer.ResetAsync();
            }
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (request.EntityType != recordType)
            {
                return;
            }

            var record = request.Item;

            //Set categories
            try
            {
                var categories = await categorizer.SetCategoriesAsync(record);
                // The categories are stored as an array under auditCategories on the item before
                // it is created.
                record.Set("auditCategories", categories.ToArray());
            }
            catch (Exception e)
            {
                // A categorization failure leaves auditCategories unset, and prediscovery still
                // runs.
                logger.Warn("Failed to set record category", e);
            }

            //Prediscover
            try
            {
                // The record is passed as a one-element list, and the correlate flag is true only
                // for records whose kind includes the Link flag.
                await auditService.InitialCheckAsync(new []{record}, record.GetRecordKind().HasFlag(historyRecordKind.Link));
            }
            catch (Exception e)
            {
                logger.Warn("Audit prediscovery has failed", e);
            }
        }
    }
}
