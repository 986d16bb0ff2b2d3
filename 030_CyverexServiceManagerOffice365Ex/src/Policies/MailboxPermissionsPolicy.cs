/*
 * Adds four permission attributes to Exchange mailbox reads (fullAccessPermissions,
 * otherMailboxPermissions, sendAsPermissions and sendOnBehalfPermissions) and applies changes to
 * them on update. For searches, PreSearchAsync registers ProcessPageAsync to run on each page;
 * PostGetAsync does the same work for a single object by treating it as a one-item page. Both
 * paths first build a TrusteeCache with CollectTrusteesAsync from the raw mailboxPermission,
 * recipientPermission and grantSendOnBehalfTo values. GetMailboxPropsAsync then turns those raw
 * values into permission entries and strips the raw properties. On update, PreModifyAsync compares
 * the requested permission sets with the current ones, writes the differences through the mailbox
 * and request services, and removes those attributes before the regular update runs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using MoreLinq;
using log4net;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies;

/// <summary>
/// Policy registered through the base constructor with PolicyType.After and
/// BuiltinPolicyId.MailboxPermissions. Every hook acts only on mailbox entities under an Office
/// path and leaves other requests untouched.
/// </summary>
public sealed class MailboxPermissionsPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Resolved once in the constructor, and each hook compares request.EntityType with it using ==
    /// to decide whether the request is a mailbox request.
    /// </summary>
    private readonly IEdmEntityType mailboxType;
    private readonly IMailboxService mailboxService;
    private readonly IRequestService requestService;
    private readonly IPermissionConverter permissionConverter;
    private readonly IExchangeLookupService lookupService;
    private readonly IAccessibilityChecker accessibilityChecker;

    public MailboxPermissionsPolicy(
        ILog logger,
        ISchema schema,
        IMailboxService mailboxes,
        IRequestService requestService,
        IExchangeLookupService lookupService,
        IAccessibilityChecker accessibilityChecker,
        IPermissionConverter permissionConverter) : base(
        logger,
        PolicyType.After,
        BuiltinPolicyId.MailboxPermissions,
        false)
    {
        this.mailboxService = mailboxes;
        this.requestService = requestService;
        this.permissionConverter = permissionConverter;
        this.lookupService = lookupService;
        this.accessibilityChecker = accessibilityChecker;
        this.mailboxType = schema.GetEntityType(
            "microsoft.exo.mailbox");
    }

    public override Task PreSearchAsync(
        SearchRequest request)
    {
        // Non-mailbox entities and non-Office paths fall straight through to the completed task
        // without any changes.
        if (request.EntityType == mailboxType &&
            request.Path.IsOfficePath())
        {
            // If we requested any mailbox props
            if (IsMbxAttrRequested(request))
            {
                // grantSendOnBehalfTo is added only for an explicit selection that covers
                // sendOnBehalfPermissions, or when all attributes are selected. With nothing
                // selected, the raw attribute is not requested, and the on-behalf conversion later
                // finds no names.
                if (request.Attributes.IsAnySelected)
                {
                    // include grantSendOnBehalfTo so we can resolve the named/netId permissions
                    if (request.Attributes.IsAllOrSelectedAnyOf("sendOnBehalfPermissions"))
                    {
                        ((ReadRequest)request).Attributes
                            .AddSelected("grantSendOnBehalfTo");
                    }
                }

                // The handler ignores the enumerator argument and captures this request, so every
                // page is enriched using the same attribute selection and tenant path.
                if (IsMbxAttrRequested(request))
                {
                    // Otherwise, we never know if perms are queried and so should
                    // preload and cache permissions and then return them from cache
                    request.SetPageReadHandler(
                        (page, enumerator) => ProcessPageAsync(page, request));
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only prepares the raw data: for a single get, grantSendOnBehalfTo is added only when
    /// sendOnBehalfPermissions is explicitly selected. PostGetAsync does the conversion after the
    /// object has been read.
    /// </summary>
    public override Task PreGetAsync(
        GetObjectRequest request)
    {
        if (request.EntityType == mailboxType &&
            request.Path.IsOfficePath())
        {
            if (request.Attributes
                .IsSelected("sendOnBehalfPermissions"))
            {
                // include grantSendOnBehalfTo so we can resolve the named/netId permissions
                request.Attributes.AddSelected("grantSendOnBehalfTo");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs only for top-level gets (ParentRequest is null), so mailboxes read as part of another
    /// request are not enriched. The single mailbox goes through the same trustee collection and
    /// conversion as a search page.
    /// </summary>
    public override async Task PostGetAsync(
        GetObjectRequest request)
    {
        if (request.EntityType == mailboxType &&
            request.ParentRequest == null &&
            request.Path.IsOfficePath() &&
            IsMbxAttrRequested(request))
        {
            var mailbox = request.GetResponse().Item;

            var tenantId = request.Path.GetTenantId();
            // A recycle-bin path switches permission reads to the deleted-mailbox paths and
            // suppresses read-failure warnings.
            var deleted = request.Path.IsOfficeRecycleBinPath();
            var queried = GetQueriedAttrs(request.Attributes);

            var trustees = await CollectTrusteesAsync(
                new[] { mailbox }, queried, tenantId);

            await GetMailboxPropsAsync(
                mailbox, queried, request, trustees,
                tenantId, deleted);
        }
    }

    /// <summary>
    /// Each permission group is written by its own service call before the main update, keyed by
    /// request.Path.LastKey as the mailbox id. The group is then removed from the item so the
    /// remaining update does not carry it. If any call throws, the exception propagates and the
    /// later groups and the removals are skipped.
    /// </summary>
    public override async Task PreModifyAsync(
        ModifyRequest request)
    {
        if (request.EntityType == mailboxType &&
            request.Path.IsOfficePath() &&
            request is UpdateEntityRequest)
        {
            var tenantId = request.Path.GetTenantId();
            var mailbox = ((UpdateEntityRequest)request).Item;

            if (mailbox.IsValueSet("fullAccessPermissions") ||
                mailbox.IsValueSet("otherMailboxPermissions"))
            {
                await SetMailboxPermissionsAsync(
                    mailbox,
                    request.Path.LastKey,
                    tenantId,
                    request.ActionMessages);

                // Both attributes are removed together because SetMailboxPermissionsAsync handles
                // them in one pass, even when only one of them was set.
                mailbox.Remove("fullAccessPermissions");
                mailbox.Remove("otherMailboxPermissions");
            }

            if (mailbox.IsValueSet("sendAsPermissions"))
            {
                await SetSendAsPermissionsAsync(
                    mailbox,
                    request.Path.LastKey,
                    tenantId);

                mailbox.Remove("sendAsPermissions");
            }

            if (mailbox.IsValueSet("sendOnBehalfPermissions"))
            {
                await SetOnBehalfPermissionsAsync(
                    mailbox,
                    request.Path.LastKey,
                    tenantId);

                mailbox.Remove("sendOnBehalfPermissions");
            }

            // The item can only be empty here after every permission group present in it has been
            // written without an exception.
            if (mailbox.IsEmpty())
            {
                // Don't execute update because there is nothing to update anyway
                request.SetHandlerId(Id);
            }
        }
    }

    /// <summary>
    /// The full-access and other-mailbox attributes share a single permission fetch, and they are
    /// set only when that fetch returns a result. A failed read returns null, which leaves both
    /// attributes absent instead of empty.
    /// </summary>
    private async Task GetMailboxPropsAsync(
        GraphObject mailbox,
        QueriedAttrs queried,
        ReadRequest request,
        TrusteeCache trustees,
        string tenantId,
        bool deleted)
    {
        if (queried.FullAccessPermissions ||
            queried.OtherMailboxPermissions)
        {
            var perms = await GetMailboxPermissionsAsync(
                mailbox.GetId(), mailbox,
                tenantId, deleted,
                request, trustees);

            // ResolveMailboxPermissionsAsync always produces arrays, so after a successful read
            // these attributes are set even when they are empty.
            if (perms?.FullAccess != null)
            {
                mailbox.Set(
                    "fullAccessPermissions",
                    perms.FullAccess,
                    false);
            }

            if (perms?.OtherAccess != null)
            {
                mailbox.Set(
                    "otherMailboxPermissions",
                    perms.OtherAccess,
                    false);
            }
        }

        if (queried.SendAsPermissions)
        {
            var perms = await GetSendAsPermissionsAsync(
                mailbox.GetId(), mailbox,
                tenantId, deleted,
                request, trustees);

            // Unlike the mailbox permissions, an empty send-as result leaves the attribute unset
            // instead of setting an empty array.
            if (perms != null && perms.Any())
            {
                mailbox.Set(
                    "sendAsPermissions",
                    perms.ToArray(),
                    false);
            }
        }

        if (queried.SendOnBehalfPermissions)
        {
            await GetOnBehalfPermissionsAsync(
                mailbox, tenantId, trustees);

            // The raw attribute is dropped from the returned object after conversion, even when no
            // names were present and nothing was set.
            mailbox.Remove("grantSendOnBehalfTo");
        }
    }

    /// <summary>
    /// Flags computed once per request by GetQueriedAttrs. They decide which trustees are collected
    /// and which attributes are filled.
    /// </summary>
    internal class QueriedAttrs
    {
        internal bool FullAccessPermissions { get; set; }
        internal bool SendAsPermissions { get; set; }
        internal bool SendOnBehalfPermissions { get; set; }
        internal bool OtherMailboxPermissions { get; set; }
    }

    /// <summary>
    /// Either array may be empty; the whole object is null when the read failed on the read path.
    /// </summary>
    internal class MbxPermissions
    {
        internal exchangePermissionEntry[] FullAccess { get; set; }
        internal mailboxPermissionEntry[] OtherAccess { get; set; }
    }

    internal class Trustee
    {
        internal string Identity { get; set; }
        internal exchangeRecipient Recipient { get; set; }
    }

    /// <summary>
    /// Maps identity strings to trustees using the default ordinal, case-sensitive string comparer,
    /// so identities that differ only in case get separate entries. During the parallel lookup only
    /// the Trustee objects are changed; the dictionary itself is not.
    /// </summary>
    internal class TrusteeCache
    {
        private Dictionary<string, Trustee> trustees =
            new Dictionary<string, Trustee>();

        internal IEnumerable<Trustee> Items => trustees.Values;
        /// <summary>
        /// Returns null both for an unknown identity and for a known one that is still unresolved,
        /// and GetTrusteeAsync treats both cases as a miss.
        /// </summary>
        internal exchangeRecipient Get(string identity)
        {
            trustees.TryGetValue(identity, out var trustee);
            return trustee?.Recipient;
        }
        /// <summary>
        /// Returns false when the identity is already present; CollectTrustees counts these as
        /// duplicates.
        /// </summary>
        internal bool Add(string identity)
        {
            return trustees.TryAdd(identity, new Trustee
            {
                Identity = identity
            });
        }
        /// <summary>
        /// Inserts the identity or overwrites the recipient of an existing entry.
        /// </summary>
        internal void Set(string identity, exchangeRecipient recipient)
        {
            if (!trustees.TryGetValue(identity, out var trustee))
            {
                trustees.TryAdd(identity, new Trustee
                {
                    Identity = identity,
                    Recipient = recipient
                });
            }
            else
            {
                trustee.Recipient = recipient;
            }
        }
    }

    /// <summary>
    /// Uses the raw mailboxPermission already on the object when present, and otherwise queries the
    /// permission sub-path. On failure it always logs. It reports a warning only for non-deleted
    /// mailboxes on a request that has action messages. It rethrows only when readRequest is null,
    /// which is the write path, and otherwise returns null so a read can continue without these
    /// attributes.
    /// </summary>
    private async Task<MbxPermissions> GetMailboxPermissionsAsync(
        string mailboxId,
        GraphObject mailbox,
        string tenantId,
        bool deleted,
        Request readRequest,
        TrusteeCache trustees)
    {
        try
        {
            IEnumerable<GraphObject> perms = null;
            if (mailbox != null && mailbox.IsValueSet("mailboxPermission"))
            {
                // first use the cache
                perms = mailbox.GetAsGraphCollection(
                    "mailboxPermission");

                // The raw collection is consumed here so it does not appear in the returned
                // mailbox.
                mailbox.Remove("mailboxPermission");
            }
            else
            {
                // otherwise use the service
                var permsPath = deleted ?
                    PathHelper.BuildDeletedMbxPath(tenantId, mailboxId) :
                    PathHelper.BuildMbxPath(tenantId, mailboxId);

                perms = await requestService
                    .SearchAllAsync(
                        GraphPath.Build(
                            permsPath,
                            "mailboxPermission"));
            }

            var current = await ResolveMailboxPermissionsAsync(
                mailboxId, tenantId, perms, trustees);

            return current;
        }
        catch (Exception ex)
        {
            logger.Warn(
                $"Failed to get mbx perms for mbx {mailboxId}: {ex.Message}");

            // We only send warning if reading from server
            if (!deleted)
            {
                if (readRequest?.ActionMessages != null)
                {
                    await readRequest.ActionMessages.ReportWarningAsync(
                        Errors.Exchange_MailboxPermissionReadFailed,
                        mailbox?.GetName(),
                        ex.Message);
                }
            }

            if (readRequest == null)
            {
                throw;
            }
        }

        return null;
    }

    /// <summary>
    /// Records with an empty permissionList or an unresolved trustee are skipped, and inherited
    /// entries are ignored entirely. A non-deny "All" entry that contains FullAccess yields a
    /// full-access entry, and its remaining rights become an other-access entry. For example,
    /// allow/All [FullAccess, ReadPermission] gives a full-access entry plus other
    /// [ReadPermission]. Allow/All [FullAccess] gives only the full-access entry. Deny/All
    /// [FullAccess] gives only other [FullAccess] with deny set.
    /// </summary>
    private async Task<MbxPermissions> ResolveMailboxPermissionsAsync(
        string mailboxId,
        string tenantId,
        IEnumerable<GraphObject> perms,
        TrusteeCache trustees)
    {
        var fullAccess = new List<exchangePermissionEntry>();
        var otherAccess = new List<mailboxPermissionEntry>();

        // Process permissions
        foreach (var p in perms)
        {
            var permList = p.GetAsGraphCollection("permissionList");
            if (permList != null && permList.Any())
            {
                var identity = p.Get<string>("user");
                var trustee = await GetTrusteeAsync(
                    tenantId, identity, mailboxId, trustees);

                if (trustee != null)
                {
                    foreach (var perm in permList)
                    {
                        var deny = perm.Get("deny", false);
                        var inherited = perm.Get("isInherited", false);
                        var type = perm.Get<string>("inheritanceType");

                        if (!inherited)
                        {
                            var rights = perm.Get<IEnumerable<string>>(
                                "accessRights");

                            // Check full access
                            if (!deny)
                            {
                                if (rights.Contains(mailboxRights.FullAccess.ToString()) &&
                                    type == "All")
                                {
                                    var fullEntry = new exchangePermissionEntry
                                    {
                                        trustee = trustee
                                    };

                                    // Deduplicates by IsCommonEntryEqual. When a match exists, it
                                    // is replaced only if its trustee is the self identity;
                                    // otherwise the first entry found is kept.
                                    var d = fullAccess.FirstOrDefault(
                                        p => p.IsCommonEntryEqual(fullEntry));

                                    if (d != null)
                                    {
                                        // WA: We don't need denied self full access rights
                                        // because they are constant for everyone
                                        if (IdentityHelper.IsSelfIdentity(d.trustee?.GetObjectName()))
                                        {
                                            fullAccess.Remove(d);
                                            fullAccess.Add(fullEntry);
                                        }
                                    }
                                    else
                                    {
                                        fullAccess.Add(fullEntry);
                                    }
                                }
                            }

                            // Check direct access containing any rights but FullAccess
                            if (!deny && type == "All")
                            {
                                // An allow/All entry whose rights are only FullAccess, or that has
                                // no rights at all, is fully covered by the full-access list and
                                // produces no other-access entry.
                                if (!rights.Any(r =>
                                    r != mailboxRights.FullAccess.ToString()))
                                {
                                    continue;
                                }
                            }

                            // FullAccess is stripped only from allow/All entries. Deny entries and
                            // entries with any other inheritance type keep it, so they can be
                            // written back as they are.
                            var otherEntry = new mailboxPermissionEntry
                            {
                                accessRights = rights
                                    .Where(p => p != mailboxRights.FullAccess.ToString() ||
                                    deny ||
                                    type != "All")
                                    .ToArray(),
                                deny = deny,
                                inheritanceType = type,
                                trustee = trustee
                            };

                            otherAccess.Add(otherEntry);
                        }
                    }
                }
            }
        }

        return new MbxPermissions
        {
            FullAccess = fullAccess?.ToArray(),
            OtherAccess = otherAccess?.ToArray()
        };
    }

    /// <summary>
    /// Reads the current state from the server with a null request and a fresh cache, so a read
    /// failure throws and aborts the update. Each attribute is handled as a set difference: current
    /// entries missing from the desired set are removed, and desired entries missing from current
    /// are added. Removals run before additions. For example, current {A, B} and desired {B, C}
    /// remove A and add C.
    /// </summary>
    private async Task SetMailboxPermissionsAsync(
        GraphObject mailbox,
        string mailboxId,
        string tenantId,
        IActionMessages messages)
    {
        try
        {
            var current = await GetMailboxPermissionsAsync(
                mailboxId, null, tenantId, false, null,
                new TrusteeCache());

            if (mailbox.IsValueSet("fullAccessPermissions"))
            {
                // If the attribute is set but its collection is null, the desired set is empty, so
                // every current full-access entry is removed.
                var fullPerms = mailbox
                    .GetAsGraphCollection("fullAccessPermissions")
                    ?.Select(p => p.ToDerivedType<exchangePermissionEntry>())
                    ?? Enumerable.Empty<exchangePermissionEntry>();

                var removed = current?.FullAccess?.Where(
                    p => !fullPerms.Any(r => r.IsCommonEntryEqual(p)))
                    .ToArray();

                // Matching uses IsCommonEntryEqual, so desired entries that are already present
                // are neither re-added nor removed.
                var added = fullPerms.Where(
                    p => !current?.FullAccess?.Any(
                        r => r.IsCommonEntryEqual(p)) ?? false)
                    .ToArray();

                if (removed?.Any() == true)
                {
                    var native = removed.Select(
                        permissionConverter.ConvertFullAccessPermissions).ToArray();

                    await RemoveMailboxPermissionsAsync(
                        tenantId, mailboxId, native, messages);
                }

                if (added?.Any() == true)
                {
                    var native = added.Select(
                        permissionConverter.ConvertFullAccessPermissions).ToArray();

                    await AddMailboxPermissionsAsync(
                        tenantId, mailboxId, native, messages);
                }
            }

            if (mailbox.IsValueSet("otherMailboxPermissions"))
            {
                // Other permissions are compared with IsMbxEntryEqual instead of the common
                // equality used for full access.
                var otherPerms = mailbox
                    .GetAsGraphCollection("otherMailboxPermissions")?
                    .Select(p => p.ToDerivedType<mailboxPermissionEntry>()) ??
                    Enumerable.Empty<mailboxPermissionEntry>();

                var removed = current?.OtherAccess?.Where(
                    p => !otherPerms.Any(r => r.IsMbxEntryEqual(p)))
                    .ToArray();

                var added = otherPerms.Where(
                    p => !current?.OtherAccess?.Any(
                        r => r.IsMbxEntryEqual(p)) ?? false)
                    .ToArray();

                if (removed?.Any() == true)
                {
                    var native = removed.Select(
                        permissionConverter.ConvertMbxPermissions).ToArray();

                    await RemoveMailboxPermissionsAsync(
                        tenantId, mailboxId, native, messages);
                }

                if (added?.Any() == true)
                {
                    var native = added.Select(
                        permissionConverter.ConvertMbxPermissions).ToArray();

                    await AddMailboxPermissionsAsync(
                        tenantId, mailboxId, native, messages);
                }
            }
        }
        catch (Exception ex)
        {
            // Rethrows so PreModifyAsync stops and the permission attributes stay on the item.
            logger.Warn(
                $"Failed to update mbx perms for user {mailbox}: {ex.Message}");

            throw;
        }
    }

    /// <summary>
    /// Sends the whole batch in one service call, then reports one message per permission only
    /// after that call succeeded. The message uses userName and falls back to user.
    /// </summary>
    private async Task AddMailboxPermissionsAsync(
        string tenantId,
        string mailboxId,
        IEnumerable<MailboxPermission> native,
        IActionMessages messages)
    {
        if (native?.Any() == true)
        {
            await mailboxService.AddMailboxPermissionsAsync(
                tenantId, mailboxId, native);

            foreach (var n in native)
            {
                await messages.ReportAsync(
                    Messages.Exchange_AddMailboxPermission,
                    mailboxId,
                    n.userName ?? n.user,
                    n.accessRights?.JoinValues(),
                    n.deny,
                    n.inheritanceType);
            }
        }
    }

    /// <summary>
    /// Same batching and reporting as AddMailboxPermissionsAsync, using the removal service call
    /// and the removal message.
    /// </summary>
    private async Task RemoveMailboxPermissionsAsync(
        string tenantId,
        string mailboxId,
        IEnumerable<MailboxPermission> native,
        IActionMessages messages)
    {
        if (native?.Any() == true)
        {
            await mailboxService.RemoveMailboxPermissionsAsync(
                tenantId, mailboxId, native);

            foreach (var n in native)
            {
                await messages.ReportAsync(
                    Messages.Exchange_RemoveMailboxPermission,
                    mailboxId,
                    n.userName ?? n.user,
                    n.accessRights?.JoinValues(),
                    n.deny,
                    n.inheritanceType);
            }
        }
    }

    /// <summary>
    /// Follows GetMailboxPermissionsAsync for the cache, path, warning and rethrow rules. When the
    /// data has to be queried on a read request, it first checks whether the recipient-permission
    /// endpoint is read-only for the tenant.
    /// </summary>
    private async Task<IEnumerable<exchangePermissionEntry>> GetSendAsPermissionsAsync(
        string mailboxId,
        GraphObject mailbox,
        string tenantId,
        bool deleted,
        ReadRequest readRequest,
        TrusteeCache trustees)
    {
        try
        {
            IEnumerable<GraphObject> perms = null;
            if (mailbox != null && mailbox.IsValueSet("recipientPermission"))
            {
                // first use the cache
                perms = mailbox.GetAsGraphCollection("recipientPermission");
                mailbox.Remove("recipientPermission");
            }
            else
            {
                // Check readonly status of endpoint if source is specified
                // if readonly is on then partial content will be provided
                // because user may not has admin privileges
                if (readRequest != null)
                {
                    var check = await accessibilityChecker.CheckAsync(
                        "microsoft.exo.recipientPermission", tenantId);

                    // A read-only endpoint returning Unauthorized yields null, which leaves
                    // sendAsPermissions unset. Any other read-only status still queries and
                    // returns whatever can be read.
                    if (check.Readonly)
                    {
                        // No source means that we are getting perms
                        // for the specified mailbox only
                        // so we return no perms at all
                        if (check.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            return null;
                        }

                        // If source is provided that means
                        // that we are getting perms for group
                        // of mailboxes, so we return only
                        // the perms we were able to get
                    }
                }

                // otherwise use the service
                var permsPath = deleted ?
                    PathHelper.BuildDeletedRecipentPath(tenantId, mailboxId) :
                    PathHelper.BuildRecipientPath(tenantId, mailboxId);

                perms = await requestService
                    .SearchAllAsync(
                        GraphPath.Build(
                            permsPath, "recipientPermission"));
            }

            var sendAsAccess = await ResolveSendAsPermissionsAsync(
                mailboxId, tenantId, perms, trustees);

            return sendAsAccess;
        }
        catch (Exception ex)
        {
            logger.Warn(
                $"Failed to get sendas perms for mbx {mailboxId}: {ex.Message}");

            // We only send warning if reading from server
            if (!deleted)
            {
                if (readRequest?.ActionMessages != null)
                {
                    await readRequest.ActionMessages.ReportWarningAsync(
                        Errors.Exchange_MailboxSendAsPermissionReadFailed,
                        mailbox?.GetName(),
                        ex.Message);
                }
            }

            if (readRequest == null)
            {
                throw;
            }
        }

        return null;
    }

    /// <summary>
    /// accessRights is read as a non-generic IEnumerable and compared by ToString, so both enum
    /// values and strings match SendAs. Records without SendAs, or with an unresolved trustee, are
    /// skipped, and no deduplication is done.
    /// </summary>
    private async Task<IEnumerable<exchangePermissionEntry>> ResolveSendAsPermissionsAsync(
        string mailboxId,
        string tenantId,
        IEnumerable<GraphObject> perms,
        TrusteeCache trustees)
    {
        var sendAsAccess = new List<exchangePermissionEntry>();

        foreach (var p in perms)
        {
            var trusteeName = p.Get<string>("trustee");

            var rights = p.Get("accessRights") as IEnumerable;

            // Check NT access
            if (rights?.Cast<object>().Any(
                r => r.ToString() == RecipientAccessRight.SendAs.ToString()) == true)
            {
                var trustee = await GetTrusteeAsync(
                    tenantId, trusteeName, mailboxId, trustees);

                if (trustee != null)
                {
                    sendAsAccess.Add(new exchangePermissionEntry
                    {
                        trustee = trustee
                    });
                }
            }
        }

        return sendAsAccess;
    }

    /// <summary>
    /// Uses the same remove-then-add set difference as the mailbox permissions, with
    /// IsCommonEntryEqual and the recipient-permission service calls. Unlike mailbox permissions,
    /// it reports no action messages. The current state is read with a null request, so read
    /// failures throw.
    /// </summary>
    private async Task SetSendAsPermissionsAsync(
        GraphObject mailbox,
        string mailboxId,
        string tenantId)
    {
        try
        {
            var sendAsPerms = (mailbox
                .GetAsGraphCollection("sendAsPermissions")
                ?.Select(p => p.ToDerivedType<exchangePermissionEntry>())
                ?? Enumerable.Empty<exchangePermissionEntry>());

            var current = await GetSendAsPermissionsAsync(
                mailboxId, null, tenantId, false, null,
                new TrusteeCache());

            if (sendAsPerms != null)
            {
                var removed = current?.Where(
                    p => !sendAsPerms.Any(r => r.IsCommonEntryEqual(p)))
                        .ToArray();

                var added = sendAsPerms.Where(
                    p => !current?.Any(
                        r => r.IsCommonEntryEqual(p)) ?? false)
                    .ToArray();

                if (removed?.Any() == true)
                {
                    var native = removed
                        .Select(permissionConverter.ConvertRecipientPermissions)
                        .ToArray();

                    await mailboxService.RemoveRecipientPermissionsAsync(
                        tenantId, mailboxId, native);
                }

                if (added?.Any() == true)
                {
                    var native = added
                        .Select(permissionConverter.ConvertRecipientPermissions)
                        .ToArray();

                    await mailboxService.AddRecipientPermissionsAsync(
                        tenantId, mailboxId, native);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn(
                $"Failed to update send as perms for user {mailbox}: {ex.Message}");

            throw;
        }
    }

    /// <summary>
    /// Each raw name is resolved through the shared cache, and unresolved names are dropped. With
    /// no names, the attribute is left unset.
    /// </summary>
    private async Task GetOnBehalfPermissionsAsync(
        GraphObject mailbox,
        string tenantId,
        TrusteeCache trustees)
    {
        var trustedNames = mailbox.Get<IEnumerable<string>>(
            "grantSendOnBehalfTo");

        if (trustedNames != null && trustedNames.Any())
        {
            var mbxId = mailbox.GetId();
            var result = new List<exchangePermissionEntry>();
            foreach (var n in trustedNames)
            {
                var trustee = await GetTrusteeAsync(
                    tenantId, n, mbxId, trustees);

                if (trustee != null)
                {
                    result.Add(new exchangePermissionEntry
                    {
                        trustee = trustee
                    });
                }
            }

            mailbox.Set(
                "sendOnBehalfPermissions",
                result.ToArray(),
                false);
        }
    }

    /// <summary>
    /// Replaces the whole grantSendOnBehalfTo list with the desired one instead of computing a
    /// difference. An empty desired list therefore clears it. Only a NotFoundException triggers the
    /// retry with useNames: true; any other exception, including one raised by the retry,
    /// propagates.
    /// </summary>
    private async Task SetOnBehalfPermissionsAsync(
        GraphObject mailbox,
        string mailboxId,
        string tenantId)
    {
        try
        {
            // Try to use full names first
            var trustedNames = ConvertOnBehalfPermissions(
                    mailbox, tenantId, useNames: false);

            var remapMbx = new GraphObject();

            remapMbx.Set(
                "grantSendOnBehalfTo",
                trustedNames.Distinct().ToArray(),
                false);

            var mbxPath = PathHelper.BuildMbxPath(tenantId, mailboxId);

            await requestService.UpdateAsync(mbxPath, remapMbx, true);
        }
        catch (NotFoundException ex)
        {
            logger.Warn($"Failed to update on behalf permissions: {ex.Message}");

            // Try to use short names otherwise (we are delegated)
            var trustedNames = ConvertOnBehalfPermissions(
                mailbox, tenantId, useNames: true);

            var remapMbx = new GraphObject();

            remapMbx.Set(
                "grantSendOnBehalfTo",
                trustedNames.Distinct().ToArray(), // we use only distinct names
                false);

            var mbxPath = PathHelper.BuildMbxPath(tenantId, mailboxId);

            // allow unresolved identity because operation is delegated
            // and due to some reason user can't access to remote forest AD
            await requestService.UpdateAsync(
                mbxPath, remapMbx, true);
        }
    }

    /// <summary>
    /// Entries that the converter maps to null or an empty string are dropped, so the result can be
    /// shorter than the input.
    /// </summary>
    private List<string> ConvertOnBehalfPermissions(
        GraphObject mailbox,
        string tenantId,
        bool useNames)
    {
        var onBehalfPerms = mailbox.GetAsGraphCollection(
            "sendOnBehalfPermissions") ??
            Enumerable.Empty<GraphObject>();

        var trustedNames = new List<string>();

        foreach (var trustee in onBehalfPerms)
        {
            var obn = permissionConverter.ConvertOnBehalfPermissions(
                tenantId, trustee, useNames);

            if (!String.IsNullOrEmpty(obn))
            {
                trustedNames.Add(obn);
            }
        }

        return trustedNames;
    }

    /// <summary>
    /// Trustees are collected once for the whole page, and then each mailbox is converted in turn
    /// against that shared cache. A trustee that appears on many mailboxes in the page is therefore
    /// resolved once. An empty page does nothing.
    /// </summary>
    private async Task ProcessPageAsync(
        IEnumerable<GraphObject> page,
        SearchRequest request)
    {
        if (page == null || !page.Any())
        {
            return;
        }

        var tenantId = request.Path.GetTenantId();
        var deleted = request.Path.IsOfficeRecycleBinPath();

        var queried = GetQueriedAttrs(request.Attributes);

        var trustees = await CollectTrusteesAsync(
            page, queried, tenantId);

        foreach (var mailbox in page)
        {
            await GetMailboxPropsAsync(
                mailbox, queried, request, trustees,
                tenantId, deleted);
        }
    }

    /// <summary>
    /// Identities that could not be matched against the page are looked up through PartitionAsync
    /// with 5 as its argument. The lookup passes a null mailbox id, so the self check there cannot
    /// use a specific mailbox. A lookup that returns null leaves the trustee unresolved, and
    /// GetTrusteeAsync looks it up again later.
    /// </summary>
    private async Task<TrusteeCache> CollectTrusteesAsync(
        IEnumerable<GraphObject> page,
        QueriedAttrs queriedAttrs,
        string tenantId)
    {
        var trustees = CollectTrustees(
            page, queriedAttrs, tenantId);

        if (trustees.Items.Any())
        {
            await trustees.Items.Where(a => a.Recipient == null)
                .PartitionAsync(5, async trustee =>
            {
                trustee.Recipient = await LookupTrusteeAsync(
                    tenantId, trustee.Identity, null);
            });
        }

        return trustees;
    }

    /// <summary>
    /// Gathers identities only for the queried attribute groups, skipping empty and self identities
    /// and counting duplicates. Each collected identity is then matched against the page's own
    /// mailboxes by name, alias, samAccountName or netID, so trustees that are on the page need no
    /// lookup. The matching is a nested scan costing trustees times mailboxes.
    /// </summary>
    private TrusteeCache CollectTrustees(
        IEnumerable<GraphObject> page,
        QueriedAttrs queriedAttrs,
        string tenantId)
    {
        int duplicateCount = 0;
        var result = new TrusteeCache();

        if (page == null || !page.Any())
        {
            return result;
        }

        int inPageCount = 0;

        void AddTrustee(string identity)
        {
            if (identity.IsEmpty() || identity.IsSelfIdentity())
            {
                return;
            }

            if (!result.Add(identity))
            {
                ++duplicateCount;
            }
        }

        foreach (var mailbox in page)
        {
            // Collect all trustees from send-on-behalf
            if (queriedAttrs.SendOnBehalfPermissions)
            {
                var trusteeNames = mailbox.Get<IEnumerable<string>>(
                    "grantSendOnBehalfTo");

                if (trusteeNames != null && trusteeNames.Any())
                {
                    trusteeNames.ForEach(n => AddTrustee(n));
                }
            }

            // Collect all trustees from mailbox perms
            if (queriedAttrs.FullAccessPermissions ||
                queriedAttrs.OtherMailboxPermissions)
            {
                var perms = mailbox.GetAsGraphCollection(
                    "mailboxPermission");

                if (perms != null && perms.Any())
                {
                    foreach (var p in perms)
                    {
                        AddTrustee(p.Get<string>("user"));
                    }
                }
            }

            // Collect all trustees from send-as perms
            if (queriedAttrs.SendAsPermissions)
            {
                var perms = mailbox.GetAsGraphCollection(
                    "recipientPermission");

                if (perms != null && perms.Any())
                {
                    foreach (var p in perms)
                    {
                        AddTrustee(p.Get<string>("trustee"));
                    }
                }
            }
        }

        // Resolve all queried trustees using page objects to spare queries
        foreach (var trustee in result.Items)
        {
            foreach (var mailbox in page)
            {
                // The first page mailbox whose name, alias or samAccountName matches ends the scan
                // for this trustee; netID is tried only when none of these match on that mailbox.
                if (SetTrustee("name", trustee, mailbox) ||
                    SetTrustee("alias", trustee, mailbox) ||
                    SetTrustee("samAccountName", trustee, mailbox))
                {
                    break;
                }

                if (SetTrustee("netID", trustee, mailbox))
                {
                    break; // lookup later
                }
            }
        }

        return result;

        // The recipient comes from lookupService.SetMailbox for the matching page mailbox, and
        // each match increments inPageCount.
        bool SetTrustee(string name, Trustee trustee, GraphObject mailbox)
        {
            var identity = mailbox.Get<string>(name);

            if (identity != null && identity.Is(trustee.Identity))
            {
                trustee.Recipient = lookupService.SetMailbox(
                    tenantId, trustee.Identity, mailbox);

                ++inPageCount;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The self check runs first, then the cache, then a lookup with the mailbox id. Only non-null
    /// results are written back to the cache, so an identity that cannot be resolved is looked up
    /// again on every call.
    /// </summary>
    private async Task<exchangeRecipient> GetTrusteeAsync(
        string tenantId,
        string identity,
        string mailboxId,
        TrusteeCache trustees)
    {
        var recipient = IdentityHelper.CheckSelf(
            tenantId, identity, mailboxId);
        
        if (recipient != null)
        {
            return recipient;
        }
        
        var trustee = trustees?.Get(identity);
        if (trustee == null)
        {
            trustee = await LookupTrusteeAsync(tenantId, identity, mailboxId);
            if (trustee != null)
            {
                trustees?.Set(identity, trustee);
            }
        }
        
        return trustee;
    }

    private async Task<exchangeRecipient> LookupTrusteeAsync(
        string tenantId,
        string identity,
        string mailboxId)
    {
        // The self check is repeated because CollectTrusteesAsync calls this method directly
        // without going through GetTrusteeAsync.
        var recipient = IdentityHelper.CheckSelf(
            tenantId, identity, mailboxId);
        
        if (recipient != null)
        {
            return recipient;
        }
        
        return await lookupService.LookupFirstAsync(
            tenantId, identity, true, false);
    }

    /// <summary>
    /// True for a top-level request with nothing selected, when all attributes are selected, or
    /// when any of the four permission attributes is explicitly selected. A nested request with
    /// nothing selected gets no permission processing.
    /// </summary>
    private bool IsMbxAttrRequested(ReadRequest request)
    {
        return (request.Attributes.IsNothingSelected &&
        request.ParentRequest == null) ||
        request.Attributes.IsAllSelected ||
        request.Attributes.IsSelected("otherMailboxPermissions") ||
        request.Attributes.IsSelected("fullAccessPermissions") ||
        request.Attributes.IsSelected("sendAsPermissions") ||
        request.Attributes.IsSelected("sendOnBehalfPermissions");
    }

    /// <summary>
    /// Each flag uses IsAllOrSelectedAnyOf, so selecting all attributes turns on every group; each
    /// flag then controls both trustee collection and attribute conversion.
    /// </summary>
    private QueriedAttrs GetQueriedAttrs(
        IQueryAttributes attrs)
    {
        return new QueriedAttrs
        {
            FullAccessPermissions = attrs.IsAllOrSelectedAnyOf(
                "fullAccessPermissions"),

            SendAsPermissions = attrs.IsAllOrSelectedAnyOf(
                "sendAsPermissions"),

            SendOnBehalfPermissions = attrs.IsAllOrSelectedAnyOf(
                "sendOnBehalfPermissions"),

            OtherMailboxPermissions = attrs.IsAllOrSelectedAnyOf(
                "otherMailboxPermissions")
        };
    }
}
