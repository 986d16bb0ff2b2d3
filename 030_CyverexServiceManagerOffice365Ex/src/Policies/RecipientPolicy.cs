/*
 * Keeps Exchange mailbox objects in step with their recipient and user counterparts. After a
 * top-level mailbox read, it copies mapped recipient properties onto the returned mailbox when
 * they were requested. Before a mailbox update, it moves user-writable properties into a separate
 * patch sent to the EXO user path. A mailbox update is marked handled by this policy only when no
 * property is left for other handlers.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    public sealed class RecipientPolicy: Policy.Contracts.Policy
    {
        #region Fields

        private readonly IRequestService requestService;

        private readonly IExchangeSchema exchangeSchema;

        private readonly IEdmEntityType mailboxType;

        #endregion

        #region Constructors

        public RecipientPolicy(ILog logger, ISchema schema, IExchangeSchema exchangeSchema, IRequestService requestService)
            : base(logger, PolicyType.Object, BuiltinPolicyId.RecipientProps)
        {
            this.requestService = requestService;
            this.exchangeSchema = exchangeSchema;
            this.mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads nested under another request are skipped; only the outermost mailbox read is
        /// enriched.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.ParentRequest != null)
            {
                return;
            }

            if (request.EntityType != this.mailboxType || !request.Path.IsOfficePath() || !this.IsMergedMbxAttrRequested(request))
            {
                return;
            }

            GraphObject mbx = request.GetResponse().Item;
            // A recipient that cannot be read yields null, and the mailbox is then returned as
            // read.
            GraphObject rcpt = await this.requestService.TryGetAsync(
                PathHelper.BuildRecipientPath(request.Path.GetTenantId(), mbx.GetId()));

            if (rcpt != null)
            {
                foreach (var prop in this.exchangeSchema.MappedRcptProps)
                {
                    // Each mapped property is copied by name from the recipient, replacing the
                    // mailbox's value.
                    mbx.Set(prop.Name, rcpt.Get(prop.Name), false);
                }
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // check the case when mailbox properties are modified. However, mailbox can be owned by different directory object

            if (request.EntityType != this.mailboxType || !request.Path.IsOfficePath() || !(request is UpdateEntityRequest))
            {
                return;
            }

            // The cast holds because non-update requests returned above.
            var mbx = ((UpdateEntityRequest)request).Item;

            var userPatch = new GraphObject();

            foreach (var prop in this.exchangeSchema.UserWritableProps)
            {
                if (mbx.IsValueSet(prop))
                {
                    userPatch.Set(prop, mbx.Get(prop), true);
                }
            }

            if (!userPatch.IsEmpty())
            {
                this.logger.Info("Updating EXO user props " + string.Join("; ", userPatch.Properties.Select(p => p.Key)));
                // The patch is sent to the EXO user path built from the tenant and the mailbox
                // key. Those properties are then removed from the mailbox item so they are not
                // written twice.
                await this.requestService.UpdateNoResponseAsync(PathHelper.BuildExoUserPath(request.Path.GetTenantId(), request.Path.LastKey), userPatch);
                // All with a lambda that always returns true visits every patched property, acting
                // as a loop.
                userPatch.Properties.All(p => { mbx.Remove(p.Key); return true; });
            }

            // If any property remains, the request stays unmarked and other handlers process the
            // rest.
            if (mbx.IsEmpty())
            {
                request.SetHandlerId(this.Id);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The result is true when nothing is selected on a
        /// top-level request, when everything is selected, or when any mapped recipient property is
        /// selected by name.
        /// </summary>
        private bool IsMergedMbxAttrRequested(ReadRequest request)
        {
            return request.Attributes.IsNothingSelected && request.ParentRequest == null || request.Attributes.IsAllSelected
                   || this.exchangeSchema.MappedRcptProps.Any(p => request.Attributes.IsSelected(p.Name));
        }

        #endregion
    }
}
