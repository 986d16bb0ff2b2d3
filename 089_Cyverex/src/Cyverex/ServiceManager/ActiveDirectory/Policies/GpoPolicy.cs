/*
 * Adds Group Policy handling to directory requests on group policy containers. Before a read or
 * search that asks for the computed va_gpoPolicySettings, it adds the attributes that value
 * depends on. After a get, it fills the parsed settings, the computer and user revisions, the
 * extension names and the security descriptor. Parsed settings are cached per domain and GPO, then
 * per version number. On modify, it detects undeletes from the live object and restores settings
 * and sysvol files. It strips computed attributes before the update proceeds. When LAN or wireless
 * child policies change, it bumps the owning container's version.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using static Cyverex.ServiceManager.Provider.Contracts.Filter;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;

/// <summary>
///     Group policy settings policy.
/// </summary>
internal sealed class GpoPolicy : Policy.Contracts.Policy
{
    private readonly IRequestService _requestService;
    private readonly ICacheService _cacheService;
    private readonly IGpoReportService _gpoReportService;
    private readonly IGpoRestoreService _restoreService;
    private readonly ISchema _schema;
    /// <summary>
    /// One shared category instance is stamped on history records whose restore must not run.
    /// </summary>
    private readonly objectCategory disabledRestoreCategory = new() { name = "restore", value = "Disabled" };
    /// <summary>
    /// These entity types are resolved once in the constructor and compared by reference against
    /// request and history types.
    /// </summary>
    private readonly IEdmEntityType historyRecordType;

    private readonly IEdmEntityType groupPolicyContainerType;
    private readonly IEdmEntityType wLanPolicyType;
    private readonly IEdmEntityType lanPolicyType;

    public GpoPolicy(
        ILog logger,
        IRequestService requestService,
        IGpoReportService gpoReportService,
        ISchema schema,
        IAdDomainManager domainManager,
        ICacheService cacheService,
        IGpoRestoreService restoreService)
        : base(logger, PolicyType.Builtin, BuiltinPolicyId.GpoSettings)
    {
        _schema = schema;
        _requestService = requestService;
        _gpoReportService = gpoReportService;
        _cacheService = cacheService;
        _restoreService = restoreService;
        historyRecordType = _schema.GetEntityType("cyverex.graph.historyRecord");
        groupPolicyContainerType = _schema.GetEntityType("microsoft.ad.groupPolicyContainer");
        lanPolicyType = _schema.GetEntityType("microsoft.ad.ms_net_ieee_8023_GroupPolicy");
        wLanPolicyType = _schema.GetEntityType("microsoft.ad.ms_net_ieee_80211_GroupPolicy");
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        // ReadPolicySettingsAsync writes an empty settings array unless versionNumber and
        // distinguishedName are present, so both are pulled in here along with cn.
        if (IsGpoReadRequest(request))
            if (request.Attributes.IsSelected("va_gpoPolicySettings"))
            {
                request.Attributes.AddSelected("versionNumber");
                request.Attributes.AddSelected("cn");
                request.Attributes.AddSelected("distinguishedName");
            }

        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        // Mirrors PreGetAsync for search requests.
        if (IsGpoReadRequest(request))
            if (request.Attributes.IsSelected("va_gpoPolicySettings"))
            {
                request.Attributes.AddSelected("versionNumber");
                request.Attributes.AddSelected("cn");
                request.Attributes.AddSelected("distinguishedName");
            }

        return Task.CompletedTask;
    }

    public override Task PreCreateAsync(CreateRequest request)
    {
        // Only history records whose nestedType equals the group policy container type name are
        // touched; all other creates pass through unchanged.
        if (request.EntityType == historyRecordType)
        {
            var graphObj = request.Item;
            var nestedType = graphObj.Get<string?>("nestedType", null);
            if (!string.IsNullOrEmpty(nestedType) && groupPolicyContainerType.ToString() == nestedType)
            {
                var gpoAdded = graphObj.GetAsGraphCollection("va_gpoPolicySettings_added") ??
                               Array.Empty<GraphObject>();
                var gpoRemoved = graphObj.GetAsGraphCollection("va_gpoPolicySettings_removed") ??
                                 Array.Empty<GraphObject>();
                // Union merges added and removed settings and also drops duplicates by default
                // equality, so the restore check sees each changed setting once.
                var gpoChanges = gpoAdded.Union(gpoRemoved);

                var changeType = graphObj.Get("changeType", default(objectChangeType));
                if (changeType == objectChangeType.deleted && gpoChanges.Any())
                {
                    // check for unsupported restore capabilities
                    if (!_restoreService.IsSupportedRestore(gpoChanges))
                    {
                        // Set to disabled, so engine will skip restore.
                        graphObj.SetCategory(disabledRestoreCategory);
                    }
                }
                else if (changeType == objectChangeType.created)
                {
                    // is provider only gpo?
                    graphObj.SetCategory(disabledRestoreCategory);
                }
                else if (changeType == objectChangeType.modified)
                {
                    // For a modified GPO, the cache entry is evicted using the previous name from
                    // name_removed, or an empty string if absent. The key has the same "gpo/…/…"
                    // shape GetCachedGpoSettings uses.
                    var managedSystemId = graphObj.GetManagedSystemId();
                    var name = graphObj.Properties.TryGetValue("name_removed", out var oldValue) ? $"{oldValue}" : "";
                    var cacheId = "gpo/" + managedSystemId + "/" + name;
                    _cacheService.Remove(cacheId);
                }
            }
        }

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (IsGpoReadRequest(request))
        {
            var item = request.GetResponse().Item;
            await ReadPolicySettingsAsync(request, item);
            // Runs after the settings so both computed parts are filled on the same response item.
            UpdateExtensionNames(request, item);
        }
    }

    public async Task ReadPolicySettingsAsync(GetObjectRequest request, GraphObject item)
    {
        if (!request.Attributes.IsAllOrSelectedAnyOf("va_gpoPolicySettings"))
            return;
        // Takes the originating source from the replication metadata entry for versionNumber. It
        // is null when metadata is missing or has no such entry, and is handed to the report
        // service for both settings and the security descriptor.
        var originatingSourceDC = item.GetAsGraphCollection<attributeMetadata>("attributeMetadata")
            ?.Where(a => a.name == "versionNumber")?.Select(a => a.originatingSource)
            ?.FirstOrDefault();
        // int.MinValue is the sentinel for a missing versionNumber.
        var versionNumber = item.Get("versionNumber", int.MinValue);
        var distinguishedName = item.Get<string?>("distinguishedName", null);

        if (versionNumber == int.MinValue || distinguishedName.IsEmpty())
        {
            item.Set("va_gpoPolicySettings", Array.Empty<gpoPolicySetting>());
            return;
        }

        #region GPT/versionNumber

        // decompose version number to user/machine part.
        var computerVersionNumer = versionNumber & 0xffff;
        // The low 16 bits give the computer revision and the higher bits the user revision. For
        // example, 0x00030005 (196613) yields computer 5 and user 3.
        var userVersionNumber = versionNumber >> 16;

        item.Set("va_ComputerRevision", (int)computerVersionNumer);
        item.Set("va_UserRevision", (int)userVersionNumber);

        #endregion

        // get gpo item.
        var gpoGuid = item.Get<string?>("cn", null) ?? GetGpoIdFromDn(distinguishedName);
        // The request's partition id serves as the domain id for both the cache key and the report
        // service.
        var domainId = request.Path.GetPartitionId();
        var gpoList = await GetCachedGpoSettings(domainId, gpoGuid, versionNumber, originatingSourceDC, request);

        // clone each item; so they are not shared.
        var cloned = gpoList.Select(a => a.Clone());
        // ToArray materializes the clones, so later edits to this item's settings never reach the
        // list held in the cache.
        item.Set("va_gpoPolicySettings", cloned.ToArray());

        // The security descriptor is fetched on every call and is not cached.
        var securityDescriptor = await _gpoReportService.GetGpoSecurityDescriptorAsync(domainId, gpoGuid, originatingSourceDC);
        item.Set("va_gpcDirSecurityDescriptor", securityDescriptor);
    }

    internal async Task<IEnumerable<gpoPolicySetting>> GetCachedGpoSettings(string domainId, string gpoGuid, int versionNumber, string? originatingSourceDC
        , Request? request)
    {
        // The outer entry has a sliding three-minute expiry and holds a dictionary keyed by
        // version number. A GPO whose version changes gets a new key, so settings parsed for an
        // older version are not returned.
        var defaultExpiration = TimeSpan.FromMinutes(3);
        var cacheId = "gpo/" + domainId + "/" + gpoGuid;

        IDictionary<int, IEnumerable<gpoPolicySetting>>? cacheByVersion = null;
        if (!_cacheService.TryGetValue<IDictionary<int, IEnumerable<gpoPolicySetting>>>(cacheId, out cacheByVersion))
        {
            cacheByVersion = new ConcurrentDictionary<int, IEnumerable<gpoPolicySetting>>();
            // The empty dictionary is stored before fetching, so the result added below lands in
            // the cached instance.
            _cacheService.SetSlide(cacheId, cacheByVersion, defaultExpiration);
        }

        if (cacheByVersion.TryGetValue(versionNumber, out var cached))
        {
            logger.Debug($"GPO: Found in cache '{cacheId}/{versionNumber}'");
            // Returns the shared cached sequence itself; callers that edit it must clone, as
            // ReadPolicySettingsAsync does.
            return cached;
        }

        var parseErrors = new List<string>();
        var newValue = await _gpoReportService.GetGpoSettingsAsync(domainId, gpoGuid, versionNumber, originatingSourceDC, parseErrors);
        // When parsing reports errors, each one is sent as an error message and the result is not
        // cached, so the next read reparses. Empty results are not cached either, yet both cases
        // still return newValue.
        if (parseErrors.Any())
        {
            foreach (var error in parseErrors)
                await request?.ReportMessageAsync(true, error, severity.error);
        }
        else if (newValue.Any())
        {
            cacheByVersion[versionNumber] = newValue;
        }
        return newValue;
    }

    private string? GetGpoIdFromDn(string dn)
    {
        // Captures the braced CN of an object directly under CN=Policies,CN=System. For example,
        // "CN={X},CN=Policies,CN=System,DC=a" yields "{X}"; anything else yields null.
        var match = Regex.Match(dn, @"CN=(\{.+\}),CN=Policies,CN=System,(.+)", RegexOptions.IgnoreCase, TimeSpan.FromMinutes(5));
        if (!match.Success)
            return null;
        return match.Groups[groupnum: 1].Value;
    }

    private void UpdateExtensionNames(GetObjectRequest request, GraphObject item)
    {
        // gPCMachineExtensionNames
        if (request.Attributes.IsAllOrSelectedAnyOf("va_MachineExtensionNames"))
        {
            var gPCMachineExtensionNames = item.Get<string?>("gPCMachineExtensionNames");
            if (!gPCMachineExtensionNames.IsEmpty())
                item.Set("va_MachineExtensionNames", _gpoReportService.GetGPOExtensionNames(gPCMachineExtensionNames).ToArray());
        }

        // gPCUserExtensionNames
        if (request.Attributes.IsAllOrSelectedAnyOf("va_UserExtensionNames"))
        {
            var gPCUserExtensionNames = item.Get<string?>("gPCUserExtensionNames");
            if (!gPCUserExtensionNames.IsEmpty())
                item.Set("va_UserExtensionNames", _gpoReportService.GetGPOExtensionNames(gPCUserExtensionNames).ToArray());
        }
    }

    private bool IsGpoReadRequest(ReadRequest request)
    {
        // Same test as IsGPContainerRequest, typed for read requests.
        return request.Path.IsActiveDirectory() && request.Path.EntityType == groupPolicyContainerType;
    }

    private async Task<GraphObject?> GetLiveGroupPolicyContainerAsync(string path)
    {
        // Reads the current directory state with a fixed attribute set. IsUndelete and
        // RestoreGpoPolicySettings treat a null result as a missing object.
        string[] attrs = { "cn", "versionNumber", "distinguishedName", "gPCFileSysPath", "gPCMachineExtensionNames", "gPCUserExtensionNames" };

        var live = await _requestService.GetAsync(path, attrs);
        return live;
    }

    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if(!IsGPContainerRequest(request))
        {
            return;
        }
        var item = ((UpdateEntityRequest)request).Item;
        // Must run before the restore: it decides the undelete path and may raise versionNumber on
        // the item.
        var isUndelete = await IsUndelete(request);
        try
        {
            // only apply with policy settings
            if(!isUndelete && CanModify(request))
            {
                // Writes the requested settings through the restore service before the directory
                // update happens.
                await RestoreGpoPolicySettings(request);
                // Restore handled; no need for engine.
                if(!HasAttributesToRestore(item))
                {
                    // If none of the directory attributes checked by HasAttributesToRestore
                    // remain, this policy claims the request with its own id.
                    request.SetHandlerId(Id);
                }
            }
        }
        finally
        {
            // undo protocol props from item to ignore from update .
            if(!isUndelete)
                RemoveIfValuesSet(item, "versionNumber", "va_gpoPolicySettings");
            // Runs even when restore throws. On undelete, the already incremented versionNumber
            // and va_gpoPolicySettings stay on the item so PostModifyAsync can rebuild sysvol and
            // settings; the other computed attributes are always removed.
            RemoveIfValuesSet(item, "va_MachineExtensionNames", "va_UserExtensionNames", "va_ComputerRevision", "va_UserRevision");
        }
    }

    public override async Task PostModifyAsync(ModifyRequest request)
    {
        if(IsGPContainerRequest(request))
        {
            var item = ((UpdateEntityRequest)request).Item;
            // After PreModifyAsync, versionNumber survives only on undelete, so this usually fires
            // for undeletes or explicit gPCFileSysPath changes.
            if(item.IsValueSet("gPCFileSysPath") || item.IsValueSet("versionNumber"))
            {
                await RestoreGpoSysvolFiles(request);
                // Settings are applied here because, on undelete, PreModifyAsync skipped them
                // while the container was still incomplete.
                if(request is UpdateEntityRequest updateEntityRequest && updateEntityRequest.Item.IsValueSet("va_gpoPolicySettings"))
                {
                    await RestoreGpoPolicySettings(request);
                }
            }
        }
        else if (IsGPChildContainer(request))
        {
            var item = ((UpdateEntityRequest)request).Item;
            // Reads the distinguishedName of the object at the request path.
            var parentContainerItem = await _requestService.GetAsync(request.Path.ToString(true), new[] { "distinguishedName" });
            var gpcDn = parentContainerItem.Get<string?>("distinguishedName");
            if (!String.IsNullOrEmpty(gpcDn))
            {
                // Extracts the trailing container DN from the child's DN. For example,
                // "CN=W,CN=Machine,CN={G},CN=Policies,CN=System,DC=a" gives
                // "CN={G},CN=Policies,CN=System,DC=a".
                var match = Regex.Match(gpcDn, @".+(?<gpc_dn>CN=\{.+\},CN=Policies,CN=System,.+)", RegexOptions.IgnoreCase, TimeSpan.FromMinutes(5));
                if(match.Success)
                {
                    gpcDn = match.Groups["gpc_dn"].Value;
                    var domainId = request.Path.GetPartitionId();
                    // Increments the version number stored on the owning container; the returned
                    // value is reported only at debug severity.
                    var gpc = await _restoreService.IncrementGpcVersionNumberAsync(domainId, gpcDn);
                    await request.ReportMessageAsync(true, $"'{gpcDn}' version number is incremented {gpc}.", severity.debug);
                }
            }
        }
    }

    private async Task RestoreGpoSysvolFiles(ModifyRequest request)
    {
        var item = ((UpdateEntityRequest)request).Item;
        var domainId = request.Path.GetPartitionId();
        var live = await GetLiveGroupPolicyContainerAsync(request.Path.ToString(true));
        // The sysvol path comes from the request item, falling back to the live object. The last
        // path segment becomes the directory name.
        var sysVolPath = item.Get<string?>("gPCFileSysPath");
        if (string.IsNullOrEmpty(sysVolPath))
            sysVolPath = live.Get<string?>("gPCFileSysPath");
        if (!string.IsNullOrEmpty(sysVolPath))
        {
            var sysVolDirName = Path.GetFileName(sysVolPath);
            // Prefers the item's version, which on undelete was already incremented, over the live
            // one.
            var versionNumber = item.IsValueSet("versionNumber") ? item.Get("versionNumber", 0) : live.Get("versionNumber", 0);
            // The directory ACL is taken only from the request item and may be null.
            var gpcDirAcl = item.Get<byte[]?>("va_gpcDirSecurityDescriptor");
            await _restoreService.EnsureSysvolFilesAsync(domainId, sysVolPath, sysVolDirName, versionNumber, gpcDirAcl);
        }
    }

    private async Task<bool> IsUndelete(ModifyRequest request)
    {
        var item = ((UpdateEntityRequest)request).Item;
        var path = request.Path.ToString(true);
        var live = await GetLiveGroupPolicyContainerAsync(path);
        
        var undeleted = false;
        // A container that is missing or lacks versionNumber or gPCFileSysPath is treated as being
        // undeleted.
        if (live == null || !live.IsValueSet("versionNumber") || live.IsNullValue("versionNumber") ||
            !live.IsValueSet("gPCFileSysPath") || live.IsNullValue("gPCFileSysPath"))
        {
            logger.Debug("GP Container undeleting ");
            undeleted = true;
        }

        // This version to commit. gpoPolicySetting after computing from items.
        if (undeleted && item.IsNotNullValue("versionNumber"))
        {
            // Bumps the committed version by one. For example, 65537 (user 1, computer 1) becomes
            // 65538 (user 1, computer 2).
            var version = item.Get("versionNumber", 0);
            item.Set("versionNumber", version + 1);
        }

        return undeleted;
    }

    private async Task RestoreGpoPolicySettings(ModifyRequest request)
    {
        var item = ((UpdateEntityRequest)request).Item;
        var gpoPolicyEnumerable = item.Get("va_gpoPolicySettings") as IEnumerable;
        // OfType drops entries that are not GraphObject. A missing property gives null, and then
        // nothing is restored.
        var gpoPolicySettings = gpoPolicyEnumerable?.OfType<GraphObject>();
        if (gpoPolicySettings is not null)
        {
            try
            {
                // pre-computted
                var gpoList = gpoPolicySettings.Select(a => (gpoPolicySetting)a.ToDerivedType(typeof(gpoPolicySetting), _schema)).ToArray();

                var liveParentGpc = await GetLiveGroupPolicyContainerAsync(request.Path.ToString(true));
                if (liveParentGpc is null)
                    return;
                // Merges the live container's extension GUIDs into the requested ones before the
                // update is written.
                UpdateExtensionGuids(item, liveParentGpc);

                var domainId = request.Path.GetPartitionId();
                // The version comes from the live container, not the request, so the cached
                // settings describe what is currently deployed.
                var versionNumber = liveParentGpc.Get("versionNumber", 0);
                var distinguishedName = liveParentGpc.Get<string?>("distinguishedName");
                var gpoGuid = liveParentGpc.Get<string?>("cn") ?? GetGpoIdFromDn(distinguishedName);
                var gpoSysVolPath = liveParentGpc.Get<string?>("gPCFileSysPath");
                // Throws if the live container has no sysvol path; the catch below reports the
                // error and rethrows.
                EnsureArg.IsNotNullOrEmpty(gpoSysVolPath, "gPCFileSysPath");

                // Caching helps to download latest from dc.
                var cached = await GetCachedGpoSettings(domainId, gpoGuid, versionNumber, null, request);

                var gpcSecurityDescriptor = item.Get<byte[]?>("va_gpcDirSecurityDescriptor");
                // The result pairs each setting key with the action the restore service took for
                // it.
                var restoredItems = await _restoreService.RestoreGpoSettingAsync(domainId, gpoGuid, gpoSysVolPath, versionNumber, gpcSecurityDescriptor, gpoList, cached);
                await ReportRestoredItems(restoredItems, request);
            }
            catch (Exception exception)
            {
                logger.Error(exception);
                await request?.ReportMessageAsync(true, exception.Message, severity.error, null, exception);
                // Rethrowing makes the modify fail after the error is logged and reported.
                throw;
            }
        }
    }

    private async Task ReportRestoredItems(
        KeyValuePair<string, UpdateAction>[] items
        , ModifyRequest request)
    {
        // Report restored items before checking unsupported ones. 
        // This ensures that in the case of policy removal, the removal operation will be reported before the warnings.
        foreach (var item in items.Where(a => a.Value != UpdateAction.not_restored))
        {
            // Emits one informational message per setting whose action is anything other than
            // not_restored.
            await request.ReportMessageAsync(true, string.Format(Messages.Restore_GpoSettingsInfo, item.Key, item.Value), severity.informational);
        }

        var notSupportedItems = items.Where(a => a.Value == UpdateAction.not_restored);
        if (notSupportedItems.Any())
        {
            await request.ReportMessageAsync(true, Messages.Restore_GpoSettingsUnsupportedWarn, severity.warning);
            foreach (var notSupported in notSupportedItems)
                await request.ReportMessageAsync(true, string.Format(Messages.Restore_GpoSettingsWarn, notSupported.Key), severity.warning);
            // Marks va_gpoPolicySettings as only partly applied when any setting could not be
            // restored.
            request.ReportPartialProps("va_gpoPolicySettings");
        }
    }

    private bool HasAttributesToRestore(GraphObject item)
    {
        // These are the directory attributes that still need the normal update once the computed
        // ones are removed.
        return item.IsValueSet("gPCMachineExtensionNames") || item.IsValueSet("gPCUserExtensionNames") || item.IsValueSet("gPCFileSysPath");
    }

    private void RemoveIfValuesSet(GraphObject item, params string[] propertyNames)
    {
        // Names that are not set are skipped, so the list can include attributes the request never
        // carried.
        foreach (var propname in propertyNames)
        {
            if (item.IsValueSet(propname))
            {
                item.Remove(propname);
            }
        }
    }

    private void UpdateExtensionGuids(GraphObject item, GraphObject live)
    {
        // Only attributes already set on the item are rewritten. The result is the union of
        // requested and live GUIDs, concatenated with no separator in HashSet enumeration order.
        void UpdateIfPresent(string attributeName)
        {
            if (item.IsValueSet(attributeName))
            {
                //Update extension guids
                var extensionGuids = _gpoReportService
                    .GetGPOExtensionGuids(item.Get<string?>(attributeName)).ToHashSet();
                var liveExtensionGuids = _gpoReportService
                    .GetGPOExtensionGuids(live.Get<string?>(attributeName)).ToHashSet();
                extensionGuids.UnionWith(liveExtensionGuids);
                item.Set(attributeName, string.Join(separator: "", extensionGuids));
            }
        }
        UpdateIfPresent("gPCMachineExtensionNames");
        UpdateIfPresent("gPCUserExtensionNames");
    }

    private bool CanModify(ModifyRequest request)
    {
        // True only for entity updates that carry va_gpoPolicySettings.
        return request is UpdateEntityRequest ur && ur.Item.IsValueSet("va_gpoPolicySettings");
    }

    private bool IsGPContainerRequest(Request request)
    {
        return request.Path.IsActiveDirectory() && request.Path.EntityType == groupPolicyContainerType;
    }

    private bool IsGPChildContainer(Request request)
    {
        // Matches the wired (8023) and wireless (80211) policy child entity types resolved in the
        // constructor.
        return request.Path.IsActiveDirectory() && (request.Path.EntityType == wLanPolicyType || request.Path.EntityType == lanPolicyType);
    }
}
