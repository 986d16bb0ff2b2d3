/*
 * Adds the calendar-processing and place settings of Exchange resource mailboxes to mailbox reads
 * and writes, presenting them as mailbox properties even though they are read and written at
 * separate paths. On reads, PreRead makes sure "isResource" is fetched whenever a mapped property
 * is asked for. PostGetAsync then copies the mapped properties from the calendar-processing and
 * place objects onto the mailbox, but only for resource mailboxes. On updates, PreModifyAsync
 * sends the mapped properties to their own paths and strips them from the mailbox item, so the
 * rest of the modify sees only what remains.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

// ReSharper disable SimplifyLinqExpression

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    /// <summary>
    /// Runs as a service policy under BuiltinPolicyId.ResourceMailboxProps; requests for other
    /// entity types or for non-Office paths pass through untouched.
    /// </summary>
    internal class ResourceMailboxPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IExchangeSchema exchangeSchema;
        private readonly IEdmEntityType mailboxType;
        private readonly IRequestService requestService;

        public ResourceMailboxPolicy(
            ILog logger,
            ISchema schema,
            IExchangeSchema exchangeSchema,
            IRequestService requestService)
            : base(logger, PolicyType.Service, BuiltinPolicyId.ResourceMailboxProps)
        {
            this.requestService = requestService;
            this.exchangeSchema = exchangeSchema;
            mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            PreRead(request);
            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PreRead(request);
            return Task.CompletedTask;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (!CanGet(request))
            {
                return;
            }

            GraphObject mbx = ((EntityRequestResponse)request.GetResponse()).Item;
            string tenantId = request.Path.GetTenantId();
            string mailboxId = request.Path.LastKey;
            // Each fetch returns null on failure, which UpdateObject treats as nothing to copy, so
            // a failed lookup leaves the mailbox as it was read instead of failing the get.
            GraphObject calendarProc = await GetCalendarProcessingAsync(tenantId, mailboxId);
            UpdateObject(mbx, calendarProc, exchangeSchema.MappedCalendarProps.Select(a => a.Name));
            GraphObject place = await GetPlaceAsync(tenantId, mailboxId);
            UpdateObject(mbx, place, exchangeSchema.MappedPlaceProps.Select(a => a.Name));
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (!CanModify(request))
            {
                return;
            }

            string tenantId = request.Path.GetTenantId();
            string mailboxId = request.Path.LastKey;
            GraphObject mbx = ((UpdateEntityRequest)request).Item;

            // Calendar processing is written before place settings; if the place update throws,
            // the calendar changes have already been applied and the exception propagates out of
            // the modify.
            if (ContainsCalendarProcessingProperty(mbx))
            {
                await UpdateCalendarProcessingOptionsAsync(tenantId, mailboxId, mbx);
            }

            if (ContainsPlaceProperty(mbx))
            {
                await UpdatePlaceOptionsAsync(tenantId, mailboxId, mbx);
            }

            // Both helpers remove the properties they sent, so an empty item means the request
            // held only mapped properties; the policy then sets itself as the request's handler.
            if (mbx.IsEmpty())
            {
                request.SetHandlerId(Id);
            }
        }

        private void PreRead(ReadRequest request)
        {
            // Only needed when specific attributes are selected: with all of them selected,
            // "isResource" is already returned, and CanGet reads it from the response to decide
            // whether to enrich the mailbox.
            if (request.EntityType == mailboxType && request.Path.IsOfficePath() &&
                !request.Attributes.IsAllSelected && IsMappedPropertySelected(request.Attributes))
            {
                request.Attributes.AddSelected("isResource");
            }
        }

        private bool CanGet(GetObjectRequest request)
        {
            if (request.EntityType == mailboxType && request.Path.IsOfficePath())
            {
                return (request.Attributes.IsAllSelected || IsMappedPropertySelected(request.Attributes))
                       && IsResourceMailbox(((EntityRequestResponse)request.GetResponse()).Item);
            }

            return false;
        }

        private bool CanModify(ModifyRequest request)
        {
            return request.EntityType == mailboxType && request.Path.IsOfficePath() &&
                   request is UpdateEntityRequest;
        }

        private bool IsResourceMailbox(GraphObject item)
        {
            // A missing "isResource" defaults to false, so a mailbox without the flag is treated
            // as ordinary and is not enriched.
            return item.Get("isResource", false);
        }

        private bool IsMappedPropertySelected(IQueryAttributes attributes)
        {
            return exchangeSchema.MappedCalendarProps.Any(p => attributes.IsSelected(p.Name))
                   || exchangeSchema.MappedPlaceProps.Any(p => attributes.IsSelected(p.Name));
        }

        private bool ContainsCalendarProcessingProperty(GraphObject item)
        {
            return exchangeSchema.MappedCalendarProps.Any(a => item.IsValueSet(a.Name));
        }

        private bool ContainsPlaceProperty(GraphObject item)
        {
            return exchangeSchema.MappedPlaceProps.Any(a => item.IsValueSet(a.Name));
        }

        private void UpdateObject(GraphObject target, GraphObject src, IEnumerable<string> propertyNames)
        {
            // Either side may be null after a failed fetch; the target is then left as it was.
            if (target == null || src == null)
            {
                return;
            }

            foreach (string name in propertyNames)
            {
                // Every mapped name is written, so a property absent from src is set to whatever
                // src.Get returns for it rather than skipped.
                target.Set(name, src.Get(name));
            }
        }

        private async Task<GraphObject> GetCalendarProcessingAsync(string tenantId, string mailboxId)
        {
            try
            {
                return await requestService.TryGetAsync(PathHelper.BuildCalendarMailboxPath(tenantId, mailboxId), null, null);
            }
            catch (System.Exception ex)
            {
                // The error is logged and swallowed; the caller receives null.
                logger.Warn("Failed to get resource mailbox calendar processing options " + mailboxId + ": " +
                            ex.Message);
            }

            return null;
        }

        private async Task<GraphObject> GetPlaceAsync(string tenantId, string mailboxId)
        {
            try
            {
                return await requestService.TryGetAsync(PathHelper.BuildPlaceMailboxPath(tenantId, mailboxId), null, null);
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to get resource mailbox place options " + mailboxId + ": " + ex.Message);
            }

            return null;
        }

        private async Task UpdateCalendarProcessingOptionsAsync(string tenantId, string mailboxId, GraphObject item)
        {
            try
            {
                GraphObject patch = GetPatch(item, exchangeSchema.MappedCalendarProps.Select(a => a.Name));
                logger.Info("Updating Calendar Processing properties " +
                            string.Join("; ", patch.GetPropertyNames()));
                await requestService.UpdateNoResponseAsync(PathHelper.BuildCalendarMailboxPath(tenantId, mailboxId), patch);
                // Removal happens only after the update succeeds, so on failure the item still
                // holds the properties when the exception is rethrown.
                patch.GetPropertyNames().ForEach(p => item.Remove(p));
                logger.Debug("Calendar Processing properties have been updated");
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to update resource mailbox options " + mailboxId + ": " + ex.Message);
                // Rethrown so that a failed write fails the whole modify instead of being reported
                // as success.
                throw;
            }
        }

        private async Task UpdatePlaceOptionsAsync(string tenantId, string mailboxId, GraphObject item)
        {
            try
            {
                GraphObject patch = GetPatch(item, exchangeSchema.MappedPlaceProps.Select(a => a.Name));
                logger.Info("Updating Place properties " + string.Join("; ", patch.GetPropertyNames()));
                await requestService.UpdateNoResponseAsync(PathHelper.BuildPlaceMailboxPath(tenantId, mailboxId), patch);
                patch.GetPropertyNames().ForEach(p => item.Remove(p));
                logger.Debug("Place properties have been updated");
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to update resource mailbox options " + mailboxId + ": " + ex.Message);
                throw;
            }
        }

        private GraphObject GetPatch(GraphObject item, IEnumerable<string> props)
        {
            // Only properties set on the item go into the patch, each with the item's value; for
            // mapped names A, B and C with only B set, the patch holds just B. Both callers run
            // only after checking that at least one mapped name is set.
            return new GraphObject(props.Where(a => item.IsValueSet(a))
                .ToDictionary(a => a, a => (object)item.Get(a)));
        }
    }
}
