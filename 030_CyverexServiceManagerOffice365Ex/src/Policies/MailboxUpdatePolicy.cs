/*
 * Applies mailbox updates that need their own service calls before the regular update runs. For a
 * whole-entity update of a mailbox on an Office path, PreModifyAsync passes the incoming
 * GraphObject to helpers in a fixed order: type conversion, archive status, a group of mailbox
 * settings, then the reject and accept sender lists. Each helper sends its properties through
 * IMailboxService or IRequestService. It removes them from the object once the call succeeds, so
 * the object shrinks to what is still left for the regular update. Helpers log failures and
 * rethrow, except for an already enabled archive, and if nothing remains the policy records itself
 * as the request's handler.
 */
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    public sealed class MailboxUpdatePolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Resolved once from the schema; PreModifyAsync compares the request's entity type to it
        /// by reference.
        /// </summary>
        private readonly IEdmEntityType mailboxType;

        private readonly IRequestService requestService;
        private readonly IMailboxService mailboxService;
        private readonly string[] quotaProps;
        /// <summary>
        /// Settings applied through IMailboxService.UpdateMailboxAsync rather than the regular
        /// update; defaultAuditSet among them is sent on its own first.
        /// </summary>
        private readonly string[] psMbxProps;
        /// <summary>
        /// Reject sender lists; when more than one is set in the same update, SetSeparatePropsAsync
        /// sends each one in its own request.
        /// </summary>
        private readonly string[] rejectProps;
        /// <summary>
        /// Same handling as rejectProps, for the accept-only sender lists.
        /// </summary>
        private readonly string[] acceptProps;

        public MailboxUpdatePolicy(
            ILog logger,
            ISchema schema,
            IMailboxService mailboxService,
            IRequestService requestService) : base(
                logger,
                Policy.Contracts.PolicyType.PostRead,
                BuiltinPolicyId.MailboxUpdate)
        {
            this.requestService = requestService;
            this.mailboxService = mailboxService;

            mailboxType = schema.GetEntityType("microsoft.exo.mailbox");

            quotaProps = new[]
            {
                "prohibitSendReceiveQuota",
                "prohibitSendQuota",
                "issueWarningQuota"
            };

            rejectProps = new[]
            {
                "rejectMessagesFromSendersOrMembers",
                "rejectMessagesFrom"
            };

            acceptProps = new[]
            {
                "acceptMessagesOnlyFromSendersOrMembers",
                "acceptMessagesOnlyFrom"
            };

            psMbxProps = new[]
            {
                "auditAdmin",
                "auditDelegate",
                "auditOwner",
                "defaultAuditSet",
                "languages"
            };
        }

        /// <summary>
        /// Only whole-entity updates of mailboxes on Office paths are touched, and other requests
        /// pass through unchanged. The steps run in sequence and each awaits its calls, so an
        /// exception from an earlier step skips all later ones and leaves their properties in the
        /// object.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == mailboxType &&
                request.Path.IsOfficePath() &&
                request is UpdateEntityRequest)
            {
                GraphObject mbx = (request as UpdateEntityRequest).Item;

                if (mbx.IsValueSet("recipientTypeDetails"))
                {
                    await ConvertMailboxAsync(
                        mbx,
                        request.Path.LastKey,
                        request.Path.GetTenantId());
                }

                if (mbx.IsValueSet("archiveStatus"))
                {
                    await ChangeArchiveStatusAsync(
                        mbx,
                        request.Path.LastKey,
                        request.Path.GetTenantId());
                }

                if (psMbxProps.Any(mbx.IsValueSet))
                {
                    await SetMailboxPropsAsync(
                        mbx,
                        request.Path.LastKey,
                        request.Path.GetTenantId());
                }

                // With only one list of the pair set, it stays in the object and goes out with the
                // regular update; separate requests are made only when both are present, e.g.
                // rejectMessagesFrom together with rejectMessagesFromSendersOrMembers.
                if (rejectProps.Count(mbx.IsValueSet) > 1)
                {
                    await SetSeparatePropsAsync(
                        request.Path,
                        mbx,
                        rejectProps);
                }

                if (acceptProps.Count(mbx.IsValueSet) > 1)
                {
                    await SetSeparatePropsAsync(
                        request.Path,
                        mbx,
                        acceptProps);
                }

                // The default of true means an absent litigationHoldEnabled keeps
                // litigationHoldDuration; only an explicit false drops the duration from the
                // update.
                if (!mbx.Get("litigationHoldEnabled", true))
                {
                    mbx.Remove("litigationHoldDuration");
                }

                // An empty object means every requested change was already applied by the calls
                // above, so the request is marked as handled by this policy.
                if (mbx.IsEmpty())
                {
                    request.SetHandlerId(Id);
                }
            }
        }

        /// <summary>
        /// Maps archiveStatus, compared case-insensitively, to an archive call: Active enables the
        /// archive and None disables it. Any other value throws NotSupportedException, which the
        /// general catch logs and rethrows.
        /// </summary>
        private async Task ChangeArchiveStatusAsync(
            GraphObject mbx,
            string mailboxId,
            string tenantId)
        {
            try
            {
                var status = mbx.Get<string>("archiveStatus", string.Empty);
                // archiveName is read as a list; only its first entry is passed as the archive
                // name, or null when the list is absent or empty.
                var values = mbx.Get<IEnumerable<string>>("archiveName", null);

                if (string.Equals(
                   status,
                   "Active",
                   StringComparison.OrdinalIgnoreCase))
                {
                    await mailboxService.EnableArchiveAsync(
                        tenantId,
                        mailboxId,
                        values == null ?
                            null :
                            values.FirstOrDefault());

                    // archiveName is only consumed when enabling, so it is removed here and left
                    // in the object otherwise.
                    mbx.Remove("archiveName");
                }
                else if (string.Equals(
                    status,
                    "None",
                    StringComparison.OrdinalIgnoreCase))
                {
                    await mailboxService.DisableArchiveAsync(tenantId, mailboxId);
                }
                else
                {
                    throw new NotSupportedException();
                }

                mbx.Remove("archiveStatus");
            }
            catch (ArchiveAlreadyEnabledException e)
            {
                logger.Warn("Failed to change archive state: " + e.Message);
                mbx.Remove("archiveStatus");
            }
            catch (Exception e)
            {
                logger.Warn(
                    "Failed to change mbx archive status " + mailboxId + ": " + e.Message);

                throw;
            }
        }

        /// <summary>
        /// Sends the psMbxProps settings through UpdateMailboxAsync in up to two calls and strips
        /// them from mbx after each call succeeds.
        /// </summary>
        private async Task SetMailboxPropsAsync(
            GraphObject mbx,
            string mailboxId,
            string tenantId)
        {
            try
            {
                // defaultAuditSet goes in a call of its own before the other settings; it is
                // removed afterwards so the loop below does not send it again.
                if (mbx.IsValueSet("defaultAuditSet"))
                {
                    var da = new GraphObject();

                    da.Set(
                        "defaultAuditSet",
                        mbx.Get("defaultAuditSet"),
                        true);

                    this.logger.Info("Updating DefaultAuditSet. Id: " + mailboxId);

                    await mailboxService.UpdateMailboxAsync(
                        tenantId,
                        mailboxId,
                        da);

                    mbx.Remove("defaultAuditSet");
                }

                var o = new GraphObject();

                foreach (var p in psMbxProps)
                {
                    if (mbx.IsValueSet(p))
                    {
                        o.Set(
                            p,
                            mbx.Get(p),
                            true);
                    }
                }

                // When defaultAuditSet was the only setting present, o stays empty and no second
                // call is made.
                if (!o.IsEmpty())
                {
                    this.logger.Info("Updating mbx props. Id: " + mailboxId);

                    await mailboxService.UpdateMailboxAsync(
                        tenantId,
                        mailboxId,
                        o);

                    // All is used only to iterate: the lambda always returns true, so every name
                    // in psMbxProps is removed, whether set or not.
                    psMbxProps.All(p =>
                    {
                        mbx.Remove(p);
                        return true;
                    });
                }
            }
            catch (Exception e)
            {
                this.logger.Warn(
                    "Failed to update to mbx props. Id: " +
                    mailboxId + ": " + e.Message);

                throw;
            }
        }

        private async Task SetQuotaAsync(
            IRequestPath path,
            GraphObject mbx)
        {
            try
            {
                foreach (var p in quotaProps)
                {
                    if (mbx.IsValueSet(p))
                    {
                        var pv = new GraphObject();

                        pv.Set(
                            p,
                            mbx.Get(p),
                            false);

                        await requestService.UpdateAsync(
                            path.ToString(true),
                            pv,
                            true,
                            ExecutionFlow.Service);

                        mbx.Remove(p);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn(
                    "Failed to change mbx quota " +
                    path.LastKey + ": " + e.Message);

                throw;
            }
        }

        /// <summary>
        /// Sends each set property of the group in its own update request against the same path
        /// with ExecutionFlow.Service, removing it from mbx after its request succeeds. If one
        /// request fails, the ones before it are already applied and removed while the rest remain
        /// in mbx, and the exception is rethrown.
        /// </summary>
        private async Task SetSeparatePropsAsync(
            IRequestPath path,
            GraphObject mbx,
            string[] separateProps)
        {
            try
            {
                foreach (var p in separateProps)
                {
                    if (mbx.IsValueSet(p))
                    {
                        var pv = new GraphObject();

                        pv.Set(
                            p,
                            mbx.Get(p),
                            false);

                        await requestService.UpdateAsync(
                            path.ToString(true),
                            pv,
                            true,
                            ExecutionFlow.Service);

                        mbx.Remove(p);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn(
                    "Failed to change mbx property " +
                    path.LastKey + ": " + e.Message);

                throw;
            }
        }

        /// <summary>
        /// Translates recipientTypeDetails into the type name that IMailboxService.ConvertAsync
        /// takes; for example, SharedMailbox becomes Shared and UserMailbox becomes Regular. Unlike
        /// the archive status check, this comparison is case-sensitive.
        /// </summary>
        private async Task ConvertMailboxAsync(
            GraphObject mbx,
            string mailboxId,
            string tenantId)
        {
            try
            {
                string rt = null;
                var dm = mbx.Get<string>("recipientTypeDetails", string.Empty);

                if (dm.Equals("UserMailbox"))
                {
                    rt = "Regular";
                }
                else if (dm.Equals("SharedMailbox"))
                {
                    rt = "Shared";
                }
                else if (dm.Equals("RoomMailbox"))
                {
                    rt = "Room";
                }
                else if (dm.Equals("EquipmentMailbox"))
                {
                    rt = "Equipment";
                }

                // An unrecognised value is only logged: the property stays in mbx and goes out
                // with the regular update.
                if (rt != null)
                {
                    await mailboxService.ConvertAsync(
                        tenantId,
                        mailboxId,
                        rt);

                    mbx.Remove("recipientTypeDetails");
                }
                else
                {
                    this.logger.Warn(
                        "Unable" +
                        "to convert mbx " + mailboxId + " Type details: " +
                        dm);
                }
            }
            catch (Exception e)
            {
                this.logger.Warn(
                    "Failed to convert mbx " +
                    mailboxId + ": " + e.Message);

                throw;
            }
        }
    }
}
