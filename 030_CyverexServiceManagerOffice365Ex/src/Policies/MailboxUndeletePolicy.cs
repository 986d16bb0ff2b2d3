/*
 * Handles three kinds of action requests itself: undeleting a mailbox, fetching soft-deleted
 * mailboxes by id through the recycle bin entity, and activating a mailbox. When it takes a
 * request, it stores a result and stamps the request with this policy's Id. Any other request is
 * left unchanged. Undelete first tries to restore the owning user through the recycle bin path of
 * the tenant's management system, then restores the soft-deleted mailbox through the mailbox
 * service, and finally reads the mailbox back from its live path. Activation polls for the new
 * mailbox and falls back to a minimal object if it never appears.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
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
    public sealed class MailboxUndeletePolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Resolved once from the schema in the constructor and compared with == against
        /// request.EntityType to decide which branch handles a request.
        /// </summary>
        private readonly IEdmEntityType _mailboxType;
        private readonly IEdmEntityType _casMailboxType;
        private readonly IEdmEntityType _officeBinType;
        private readonly IRequestService _requestService;
        private readonly IManagementSystems _managementSystems;
        private readonly IMailboxService _mailboxService;


        public MailboxUndeletePolicy(ILog logger,
            ISchema schema,
            IMailboxService mailboxService,
            IManagementSystems managementSystems,
            IRequestService requestService)
            : base(logger,
                PolicyType.Postprocess,
                BuiltinPolicyId.MailboxUndelete)
        {
            _requestService = requestService;
            _managementSystems = managementSystems;
            _mailboxService = mailboxService;
            _mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
            _casMailboxType = schema.GetEntityType("microsoft.exo.casMailbox");
            _officeBinType = schema.GetEntityType("microsoft.graph.msGraphRecycleBin");
        }


        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // Actions are matched case-insensitively. "undelete" is tested before any entity type
            // check, so an undelete on any type reaches UndeleteMailboxAsync, which ignores types
            // other than the three known ones.
            if (StringComparer.OrdinalIgnoreCase.Equals(request.Action, "undelete") == true)
            {
                //undelete request
                await UndeleteMailboxAsync(request);
            }
            else if (request.EntityType == _officeBinType
                && StringComparer.OrdinalIgnoreCase.Equals(request.Action, "getByIds") == true)
            {
                //get soft deleted
                await GetDeleteMailboxesAsync(request);
            }
            else if (request.EntityType == _mailboxType
                && StringComparer.OrdinalIgnoreCase.Equals(request.Action, "activateMailbox") == true)
            {
                //activate mailbox
                await ActivateMailboxAsync(request);
            }
        }


        private async Task GetDeleteMailboxesAsync(ActionRequest request)
        {
            // A missing objectType defaults to an empty string, so neither branch matches and the
            // request is left without a result or handler id.
            var type = request.GetParameter("objectType", string.Empty);
            if (type == "microsoft.exo.mailbox")
            {
                var ids = request.GetParameter<IEnumerable<string>>("ids", null);
                var result = new List<GraphObject>();
                // When "ids" is absent the empty list is still set as the result. Each id is read
                // with the non-Try lookup, in the order given.
                if (ids != null)
                {
                    foreach (var objId in ids)
                    {
                        var mbx = await GetDeletedMailboxAsync(request.Path.GetTenantId(), objId);
                        result.Add(mbx);
                    }
                }

                request.SetResult(result);
                request.SetHandlerId(Id);
            }
            // The request is still claimed with a null result, so casMailbox lookups end here
            // rather than passing on.
            if (type == "microsoft.exo.casMailbox")
            {
                //currently not supported
                request.SetResult(null);
                request.SetHandlerId(Id);
            }
        }

        /// <summary>
        /// Looks up the management system that owns the entity path, reads that system object, and
        /// returns its "recycleBinPath" property, or null if it has none.
        /// </summary>
        private async Task<string> GetRecyleBinPathAsync(IRequestPath entityPath)
        {
            var systemPath = await _managementSystems.GetSystemPathByEntityAsync(entityPath.ToString(true));

            var recycleBinObject = await _requestService.GetAsync(new[]
            {
                systemPath.ToString()
            });
            var recycleBinPath = recycleBinObject.Get<string>("recycleBinPath", null);
            return recycleBinPath;
        }

        private async Task UndeleteMailboxAsync(ActionRequest request)
        {
            // Stays null when objectType is not a mailbox type or the path is not a recycle bin
            // object. In that case nothing is set and the request is not claimed.
            GraphObject mailbox = null;

            if (request.EntityType == _officeBinType)
            {
                var type = request.GetParameter("objectType", string.Empty);
                if (type == "microsoft.exo.mailbox" || type == "microsoft.exo.casMailbox")
                {
                    var mailboxId = request.GetParameter("id", string.Empty);
                    mailbox = await UndeleteMailboxAsync(request.Path, mailboxId);
                }
            }
            else if (request.EntityType == _mailboxType || request.EntityType == _casMailboxType)
            {
                // For mailbox and casMailbox entities, only paths that point into the Office
                // recycle bin are undeleted. The mailbox id is then the last key of the path.
                var isSoftDeleted = IsSoftDeletedObject(request.Path);
                if (isSoftDeleted == true)
                {
                    mailbox = await UndeleteMailboxAsync(request.Path, request.Path.LastKey);
                }
            }

            if (mailbox != null)
            {
                var tenantId = request.Path.GetTenantId();
                // Re-reads the mailbox by the id of the undelete result with the Try lookup. If it
                // is not visible yet, null is stored as the result but the request is still
                // claimed.
                mailbox = await TryGetMailboxAsync(tenantId, mailbox.GetId());
                request.SetResult(mailbox);
                request.SetHandlerId(Id);
            }
        }

        private async Task<GraphObject> UndeleteMailboxAsync(IRequestPath requestPath, string mailboxId)
        {
            var tenantId = requestPath.GetTenantId();

            // Only GUID-shaped ids are treated as user object ids. The user is restored only when
            // no live user with that id exists. A non-GUID id logs a warning and skips straight to
            // the mailbox restore.
            if (Guid.TryParse(mailboxId, out var _) == true)
            {
                var user = await TryGetUserAsync(tenantId, mailboxId);
                if (user == null)
                {
                    await TryUndeleteUserAsync(requestPath, mailboxId);
                }
            }
            else
            {
                logger.Warn($"User for failbox {mailboxId} cannot be found.");
            }

            // The mailbox restore runs only when a soft-deleted mailbox is found. A
            // NotFoundException is logged and swallowed, so the method still reads the mailbox
            // back; any other exception is logged and rethrown.
            var mailbox = await TryGetDeletedMailboxAsync(tenantId, mailboxId);
            if (mailbox != null)
            {
                try
                {
                    await _mailboxService.UndeleteMailboxAsync(requestPath.GetTenantId(), mailbox);
                }
                catch (NotFoundException e)
                {
                    logger.Warn($"Mailbox undelete failed. Id: {mailboxId}", e);
                }
                catch (Exception e)
                {
                    logger.Warn($"Mailbox undelete failed. Id: {mailboxId}", e);
                    throw;
                }
            }

            // The deleted mailbox's own id wins over the caller's id. If no deleted mailbox was
            // found, the original id is used for the final live read.
            mailboxId = mailbox?.GetId() ?? mailboxId;

            var mbox = await _requestService.GetAsync(PathHelper.BuildMbxPath(tenantId, mailboxId));

            return mbox;
        }

        private async Task ActivateMailboxAsync(ActionRequest request)
        {
            // All three parameters default to empty strings and are passed to the mailbox service
            // unchecked.
            var exchangeId = request.GetParameter("exchangeId", string.Empty);
            var userPrincipalName = request.GetParameter("userPrincipalName", string.Empty);
            var name = request.GetParameter("name", string.Empty);
            try
            {
                var mailbox = await _mailboxService.ActivateMailboxAsync(request.Path.GetTenantId(),
                        exchangeId,
                        name,
                        userPrincipalName);

                var mbxPath = PathHelper.BuildMbxPath(request.Path.GetTenantId(), mailbox.externalDirectoryObjectId);

                // sometimes exchange needs a second to propagate activation changes
                // necessary if activation and assigment of license are performed subsequently
                GraphObject restMailbox = null;
                const int maxTries = 10;
                // Ten attempts with a 1000 ms delay after each miss. If every attempt returns
                // null, the delay also runs after the tenth try, so the caller waits about 10
                // seconds before the fallback.
                for (var attempt = 0; attempt < maxTries; attempt++)
                {
                    restMailbox = await _requestService.TryGetAsync(mbxPath);
                    if (restMailbox != null)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }

                // we can not provide a meaningfull result if the mailbox cant be retrieved
                if (restMailbox == null)
                {
                    // The fallback carries only the external directory object id and the live
                    // mailbox path, so callers still get an addressable object.
                    restMailbox = new GraphObject();
                    restMailbox.SetId(mailbox.externalDirectoryObjectId);
                    restMailbox.SetObjectPath(mbxPath);
                }

                request.SetResult(restMailbox);
            }
            catch (Exception e)
            {
                // Failures are logged with the exchange id and UPN and rethrown. The handler id is
                // set only after a successful activation.
                logger.Error($"Mailbox activation failed. Id: {exchangeId} Upn: {userPrincipalName}", e);
                throw;
            }

            request.SetHandlerId(Id);
        }

        #region Helper

        /// <summary>
        /// Best effort: every exception, including one from resolving the recycle bin path, is
        /// logged at Info and swallowed, so a failed user restore never stops the mailbox restore
        /// that follows.
        /// </summary>
        private async Task TryUndeleteUserAsync(IRequestPath requestPath, string userId)
        {
            try
            {
                var recycleBinPath = await GetRecyleBinPathAsync(requestPath);

                var @params = new Dictionary<string, object>
                {
                    { "id", userId },
                    {
                        "objectType", "microsoft.graph.user"
                    }
                };

                // Runs the undelete action on the recycle bin path with the user id and the user
                // object type. The result is only logged when it is a GraphObject.
                if (await _requestService.ExecuteActionAsync(new[]
                    {
                        recycleBinPath, "cyverex.graph.undelete"
                    }, @params) is GraphObject restuser)
                {
                    logger.Info($"Undleted user {restuser}");
                }
            }
            catch (Exception e)
            {
                logger.Info($"Failed to undelete user {userId}", e);
            }
        }

        /// <summary>
        /// Uses GetAsync rather than TryGetAsync. It serves the getByIds branch, whose results are
        /// added to the list without a null check.
        /// </summary>
        private async Task<GraphObject> GetDeletedMailboxAsync(string tenantId, string mailboxId)
        {
            var odatapath = PathHelper.BuildDeletedMbxPath(tenantId, mailboxId);
            var mailbox = await _requestService.GetAsync(odatapath);
            return mailbox;
        }

        /// <summary>
        /// The Try variant may return null, which the undelete path checks before calling the
        /// mailbox service.
        /// </summary>
        private async Task<GraphObject> TryGetDeletedMailboxAsync(string tenantId, string mailboxId)
        {
            var odatapath = PathHelper.BuildDeletedMbxPath(tenantId, mailboxId);
            var mailbox = await _requestService.TryGetAsync(odatapath);
            return mailbox;
        }

        private async Task<GraphObject> TryGetMailboxAsync(string tenantId, string mailboxId)
        {
            var odatapath = PathHelper.BuildMbxPath(tenantId, mailboxId);
            var mailbox = await _requestService.TryGetAsync(odatapath);
            return mailbox;
        }

        /// <summary>
        /// Reads the live user path. A null result is what triggers the user restore attempt.
        /// </summary>
        private async Task<GraphObject> TryGetUserAsync(string tenantId, string userId)
        {
            var odatapath = PathHelper.BuildUserPath(tenantId, userId);
            var mailbox = await _requestService.TryGetAsync(odatapath);
            return mailbox;
        }

        /// <summary>
        /// Delegates to the path extension that tells whether the path addresses an object inside
        /// the Office recycle bin.
        /// </summary>
        private bool IsSoftDeletedObject(IRequestPath path)
        {
            return path.IsOfficeRecycleBinObject();
        }

        #endregion
    }
}
