/*
 * Handles the unified messaging fields of Exchange mailboxes. On a top-level mailbox get, it fills
 * the mapped recipient properties by fetching the matching recipient object. On updates, it takes
 * the four UM properties out of the mailbox item and turns them into enable, disable or
 * policy-change calls on IMailboxService. When enabling, it parses the extension list into
 * extension numbers and a single SIP address. If nothing else is left to update, the policy sets
 * itself as the request's handler.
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

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    public sealed class UmMailboxPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IExchangeSchema exchangeSchema;
        private readonly IEdmEntityType mailboxType;
        private readonly IRequestService requestService;
        private readonly IMailboxService mailboxService;
        /// <summary>
        /// These properties trigger UM handling on update; SetUmPropsAsync strips all four from the
        /// item once its service calls succeed.
        /// </summary>
        private readonly string[] umProps;

        public UmMailboxPolicy(
            ILog logger,
            ISchema schema,
            IExchangeSchema exchangeSchema,
            IMailboxService mailboxService,
            IRequestService requestService)
            : base(logger, PolicyType.Service, BuiltinPolicyId.UmMailboxProps)
        {
            this.mailboxService = mailboxService;
            this.requestService = requestService;
            this.exchangeSchema = exchangeSchema;
            mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
            umProps = new string[]
            {
                "uMEnabled", "extensions", "uMMailboxPolicy", "uMRecipientDialPlanId"
            };
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Gets with a parent request are skipped, so only the outer mailbox read pays for the
            // extra recipient lookup.
            if (request.ParentRequest != null
                || request.EntityType != mailboxType
                || !request.Path.IsOfficePath()
                || !IsUmMbxAttrRequested(request))
            {
                return;
            }

            string tenantId = request.Path.GetTenantId();
            GraphObject mbx = ((EntityRequestResponse)request.GetResponse()).Item;
            string[] rcptProps = exchangeSchema.MappedRcptProps.Select(p => p.Name).ToArray();
            // The recipient is looked up by the id of the mailbox in the response, not by the path
            // key, and only the mapped properties are requested.
            GraphObject recipient = await requestService.TryGetAsync(
                PathHelper.BuildRecipientPath(tenantId, mbx.GetId()), rcptProps);

            if (recipient == null)
            {
                // A missing recipient leaves the mailbox unchanged instead of failing the get.
                return;
            }

            foreach (string prop in rcptProps)
            {
                // Each mapped name is set, even if the recipient did not return it.
                mbx.Set(prop, recipient.Get(prop));
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.EntityType != mailboxType
                || !request.Path.IsOfficePath()
                || !(request is UpdateEntityRequest upd))
            {
                return;
            }

            string tenantId = request.Path.GetTenantId();
            GraphObject mbx = upd.Item;

            if (umProps.Any(p => mbx.IsValueSet(p)))
            {
                // Setting any one of the four properties is enough to run the UM logic, and all
                // four are then removed.
                await SetUmPropsAsync(mbx, request.Path.LastKey, request.Path.GetTenantId());
            }

            if (mbx.IsEmpty())
            {
                request.SetHandlerId(Id);
            }
        }

        private bool IsUmMbxAttrRequested(ReadRequest request)
        {
            // An empty selection on a top-level request counts as the default attribute set, which
            // includes the UM properties.
            return (request.Attributes.IsNothingSelected && request.ParentRequest == null)
                   || request.Attributes.IsAllSelected
                   || exchangeSchema.MappedRcptProps.Any(p =>
                       request.Attributes.IsSelected(p.Name));
        }

        private async Task SetUmPropsAsync(GraphObject mbx, string mailboxId, string tenantId)
        {
            try
            {
                IEnumerable<string> _ = mbx.Get<IEnumerable<string>>("extensions");
                string policyName = mbx.Get<string>("uMMailboxPolicy");
                object isUmEnabled = mbx.Get("uMEnabled");

                // uMEnabled true with a policy name enables UM, and true without one makes no
                // call. False disables UM. A non-bool value with a policy name updates the policy,
                // and without one makes no call. The properties are removed in every case that
                // does not throw.
                if (isUmEnabled is bool umEnabled)
                {
                    if (umEnabled)
                    {
                        if (!string.IsNullOrEmpty(policyName))
                        {
                            await EnableUmPropsAsync(mbx, mailboxId, tenantId);
                        }
                    }
                    else
                    {
                        await mailboxService.DisableUMAsync(tenantId, mailboxId);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(policyName))
                    {
                        await mailboxService.UpdateUMAsync(tenantId, mailboxId, policyName);
                    }
                }

                // Removed only after the service calls succeed; on failure they stay on the item
                // and the exception propagates, failing the modify.
                mbx.Remove("uMEnabled");
                mbx.Remove("uMMailboxPolicy");
                mbx.Remove("uMRecipientDialPlanId");
                mbx.Remove("extensions");
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to update to mbx props. Id: " + mailboxId + ": " + ex.Message);
                throw;
            }
        }

        private async Task EnableUmPropsAsync(GraphObject mbx, string mailboxId, string tenantId)
        {
            try
            {
                IEnumerable<string> extenions = mbx.Get<IEnumerable<string>>("extensions");
                string umMailboxPolicy = mbx.Get<string>("uMMailboxPolicy");
                string umDialPlan = mbx.Get<string>("uMRecipientDialPlanId");
                string extentionSipUri = null;
                List<string> extensionNumbers = new List<string>();

                if (extenions != null)
                {
                    foreach (var ext in extenions)
                    {
                        if (ext.All(c => char.IsDigit(c)))
                        {
                            extensionNumbers.Add(ext);
                        }
                        else if (ext.EndsWith(")"))
                        {
                            // Bracketed entries count only for the requested dial plan. With
                            // umDialPlan "PlanA", "1234 (PlanA.example)" gives index 4, the text
                            // after " (" starts with "PlanA.", and "1234" is added. "1234
                            // (PlanB.example)" is ignored.
                            var extSplits = ext.IndexOf(" (");
                            if (extSplits != -1
                                && ext.Substring(extSplits + 2)
                                    .StartsWith(umDialPlan + ".", System.StringComparison.OrdinalIgnoreCase))
                            {
                                string extValue = ext.Substring(0, extSplits);
                                // A bracketed address is kept only if no address has been found
                                // yet, whereas a later plain "@" or "+" entry overwrites whatever
                                // was found.
                                if (extValue.All(c => char.IsDigit(c)))
                                {
                                    // phone extension case
                                    extensionNumbers.Add(extValue);
                                }
                                else if (extentionSipUri == null && extValue.Contains('@'))
                                {
                                    // email extension with dial plan
                                    extentionSipUri = extValue;
                                }
                            }
                        }
                        else if (ext.Contains("@"))
                        {
                            // email extension
                            extentionSipUri = ext;
                        }
                        else if (ext.StartsWith("+"))
                        {
                            // A "+" entry is used only when every character after the sign is a
                            // digit, so "+1 555" is skipped.
                            if (ext.Substring(1).All(c => char.IsDigit(c)))
                            {
                                // phone extension
                                extentionSipUri = ext;
                            }
                        }
                    }
                }

                // An empty list of numbers is passed as null, and the SIP address stays null when
                // no entry qualified.
                await mailboxService.EnableUMAsync(tenantId, mailboxId,
                    umMailboxPolicy, extensionNumbers.Any() ? extensionNumbers : null, extentionSipUri);
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to update to mbx props. Id: " + mailboxId + ": " + ex.Message);
                throw;
            }
        }
    }
}
