/*
 * Restores Group Policy settings for a domain. It loads the domain record, points the SYSVOL path
 * at the domain's operational DC and, impersonating the domain's connection account, makes sure
 * the policy folder, its Machine and User subfolders and a GPT.ini exist. It then diffs the
 * requested settings against the live ones by key and passes the removed, updated and created sets
 * to the security, audit, preferences and scripts services in turn. If any of them reports a
 * change, the registry service increments the version before it applies the registry settings
 * itself. The result maps each setting's path and name to the action taken.
 */
using log4net;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

#region Implementation

/// <summary>
/// Coordinates the per-area restore services; it holds no state of its own beyond the injected
/// services.
/// </summary>
internal class GpoRestoreService : IGpoRestoreService
{
    #region Private Fields

    private readonly ILog _logger;
    private readonly IShellSessionFactory _sessionFactory;
    private readonly IAdDomainManager _domainManager;
    private readonly IGraphComparator _graphComparator;
    private readonly IRunAsService _runAsService;
    private readonly ILookupService _lookupService;
    private readonly IRequestService _requestService;
    private readonly IGpoRegistryRestoreService _restoreRegistrySettingsService;
    private readonly IGpoSecurityRestoreService _restoreSecuritySettingsService;
    private readonly IGpoAuditRestoreService _restoreAdvancedAuditSettingsService;
    private readonly IGpoPreferencesRestoreService _preferencesRestoreService;
    private readonly IGpoScriptsRestoreService _scriptsRestoreService;

    #endregion

    #region Contructor

    #region Public Constructor

    /// <summary>
    /// Creates a new instance of <see cref="GpoRestoreService"/>.
    /// </summary>
    /// <param name="sessionFactory"><see cref="IShellSessionFactory"/></param>
    /// <param name="domainManager"><see cref="IAdDomainManager"/></param>
    /// <param name="log"><see cref="ILog"/></param>
    public GpoRestoreService(
        IShellSessionFactory sessionFactory,
        IAdDomainManager domainManager,
        IGraphComparator graphComparator,
        ILog log,
        IGpoRegistryRestoreService restoreRegistrySettingsService,
        IGpoSecurityRestoreService restoreSecuritySettingsService,
        IGpoAuditRestoreService restoreAdvancedAuditSettingsService,
        IGpoPreferencesRestoreService preferencesRestoreService,
        IGpoScriptsRestoreService scriptsRestoreService,
        IRunAsService runAsService,
        IRequestService requestService,
        ILookupService lookupService)
    {
        _logger = log;
        _sessionFactory = sessionFactory;
        _domainManager = domainManager;
        _graphComparator = graphComparator;
        _restoreRegistrySettingsService = restoreRegistrySettingsService;
        _restoreSecuritySettingsService = restoreSecuritySettingsService;
        _restoreAdvancedAuditSettingsService = restoreAdvancedAuditSettingsService;
        _preferencesRestoreService = preferencesRestoreService;
        _scriptsRestoreService = scriptsRestoreService;
        _runAsService = runAsService;
        _lookupService = lookupService;
        _requestService = requestService;
    }
    #endregion

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns true when at least one of the five sub-services accepts the settings; Any stops at
    /// the first service that answers true.
    /// </summary>
    public bool IsSupportedRestore(IEnumerable<GraphObject> policySettings)
    {
        return new IGpoSupportedTypesService[] { 
            _restoreRegistrySettingsService, _restoreAdvancedAuditSettingsService, _restoreSecuritySettingsService,_scriptsRestoreService, _preferencesRestoreService }

            .Any(a => a.IsSupportedRestore(policySettings));
    }

    
    /// <summary>
    /// Union removes duplicate types reported by more than one service and adds the WLAN and LAN
    /// policy types to the set.
    /// </summary>
    public IEnumerable<Type> GetSupportedTypes()
    {
        return new IGpoSupportedTypesService[] {
            _restoreRegistrySettingsService, _restoreAdvancedAuditSettingsService, _restoreSecuritySettingsService,_scriptsRestoreService, _preferencesRestoreService }
             .SelectMany(a => a.GetSupportedTypes())
             .Union(new Type[] { typeof(gpoWLanPolicy), typeof(gpoLanPolicy) });
    }

    /// <summary>
    /// Resolves the domain, rewrites the path for its operational DC, and runs the path-based
    /// overload under the domain connection's user and password.
    /// </summary>
    public async Task<string> EnsureSysvolFilesAsync(string domainId, string gpoSysvolPath, string gpoGuid, int versionNumber, byte[] securityDescriptor)
    {
        var domain = await _domainManager.GetByIdAsync(domainId);
        var operationalDc = domain.OperationalDc;
        string sysvolPathOnOperationalDc = PathUtils.NormalizeDfsPath(gpoSysvolPath, operationalDc);

        return await _runAsService.RunImpersonatedAsync(domain.Connection.User, domain.Connection.Password,
            () => EnsureSysvolFilesAsync(sysvolPathOnOperationalDc, gpoGuid, versionNumber, securityDescriptor));
    }

    /// <summary>
    /// Creates only what is missing and leaves an existing folder and GPT.ini untouched. It returns
    /// the same path it was given.
    /// </summary>
    public async Task<string> EnsureSysvolFilesAsync(string gpoSysvolPath, string gpoGuid, int versionNumber, byte[] securityDescriptor)
    {
        var requiredDirectories = new string[] {
            Path.Combine(gpoSysvolPath, "Machine"),
            Path.Combine(gpoSysvolPath, "User")};

        if (!Directory.Exists(gpoSysvolPath))
        {
            _logger.Info($"GPO: create directory '{gpoSysvolPath}'");
            Directory.CreateDirectory(gpoSysvolPath);

            // The descriptor is applied only when the root folder has just been created; a null
            // descriptor leaves the default ACL in place.
            if (securityDescriptor != null)
            {
                _logger.Info($"GPO: update Security Descriptor of directory '{gpoSysvolPath}'");

                DirectoryInfo newFolder = new DirectoryInfo(gpoSysvolPath);
                DirectorySecurity security = newFolder.GetAccessControl();
                security.SetSecurityDescriptorBinaryForm(securityDescriptor);
                newFolder.SetAccessControl(security);

            }
        }

        foreach (var dir in requiredDirectories)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        // With versionNumber 5, the new file holds "[General]" and then "Version=5" in ASCII. An
        // existing file keeps its own version.
        var gptIniPath = Path.Combine(gpoSysvolPath, "GPT.ini");
        if (!File.Exists(gptIniPath))
        {
            _logger.Info($"GPO: create '{gptIniPath}'");
            using (StreamWriter writer = new StreamWriter(File.Create(gptIniPath), Encoding.ASCII))
            {
                await writer.WriteLineAsync($"[General]");
                await writer.WriteLineAsync($"Version={versionNumber}");
                await writer.FlushAsync();
            }

        }

        return gpoSysvolPath;
    }


    public async Task<KeyValuePair<string, UpdateAction>[]> RestoreGpoSettingAsync(
        string domainId,
        string gpoGuid, 
        string sysvolPath, 
        int versionNumber,
        byte[] securityDescriptor,
        IEnumerable<gpoPolicySetting> newGpoPolicySettings, 
        IEnumerable<gpoPolicySetting> liveGpoPolicySettings)
    {
        var domain = await _domainManager.GetByIdAsync(domainId);
        var dcDnsName = domain.OperationalDc;

        // The path is normalized before it is used here and before it is handed to the security,
        // audit, preferences, scripts and registry services.
        sysvolPath = PathUtils.NormalizeDfsPath(sysvolPath, dcDnsName);
        await EnsureSysvolFilesAsync(domainId, sysvolPath, gpoGuid, versionNumber, securityDescriptor);
        _logger.Info("Restore GPO settings");

        _logger.Debug($"GPO new settings: {string.Join("\n", newGpoPolicySettings.Select(a => a.key))}");
        _logger.Debug($"GPO live settings: {string.Join("\n", liveGpoPolicySettings.Select(a => a.key))}");

        // Splits the settings by key into removed, changed and created sets, plus the live
        // versions of the changed ones. Settings that are identical on both sides land in none of
        // the sets.
        DiffSettings(newGpoPolicySettings, liveGpoPolicySettings,
            out IEnumerable<gpoPolicySetting> removedItems,
            out IEnumerable<gpoPolicySetting> updatedItems,
            out IEnumerable<gpoPolicySetting> createdItems,
            out IEnumerable<gpoPolicySetting> updatedLiveItems);


        var changedSecuritySettings = await _restoreSecuritySettingsService.RestoreGpoSettingsAsync(
            sysvolPath,
            domain.Connection.User, domain.Connection.Password,
            removedItems,
            updatedItems,
            createdItems);


        var changedAdvancedAuditSettings = await _restoreAdvancedAuditSettingsService.RestoreGpoSettingsAsync(
            sysvolPath,
            domain.Connection.User, domain.Connection.Password,
           removedItems,
           updatedItems,
           createdItems);

        // The preferences service receives only the gpoPreference instances from each set. The
        // security, audit and scripts services receive the full sets.
        var changedPreferences = await _preferencesRestoreService.RestoreGpoSettingsAsync(
            sysvolPath,
            domain.Connection.User, domain.Connection.Password,
            removedItems.OfType<gpoPreference>(),
            updatedItems.OfType<gpoPreference>(),
            createdItems.OfType<gpoPreference>());

        var changedScripts = await _scriptsRestoreService.RestoreGpoSettingsAsync(
            sysvolPath,
            domain.Connection.User, domain.Connection.Password,
           removedItems,
           updatedItems,
           createdItems);

        // Only these four results count; the registry restore's outcome is not part of this flag.
        var changed = (changedSecuritySettings || changedAdvancedAuditSettings || changedPreferences || changedScripts);

        // The version is bumped before the registry restore runs, and only when at least one of
        // the other services changed something.
        if (changed)
            await _restoreRegistrySettingsService.IncrementVersion(dcDnsName, gpoGuid, domain.Connection.User, domain.Connection.Password, true);


        await _restoreRegistrySettingsService.RestoreGpoSettingsAsync(dcDnsName, gpoGuid, sysvolPath,
            domain.Connection.User, domain.Connection.Password,
            removedItems,
            updatedItems,
            createdItems,
            updatedLiveItems);

        // Matching uses the exact runtime type, so an instance of a subclass of a supported type
        // is reported as not_restored.
        var supportedTypes = GetSupportedTypes().ToHashSet();

        // Keys are path + "/" + name. For example, an unsupported created setting at path "A" with
        // name "B" yields ("A/B", not_restored). Union drops only pairs that are equal in both key
        // and action.
        return 
            removedItems.Select(ps => KeyValuePair.Create(ps.path + "/" + ps.name, supportedTypes.Contains(ps.GetType()) ? UpdateAction.removed : UpdateAction.not_restored))
            .Union(updatedItems.Select(ps => KeyValuePair.Create(ps.path + "/" + ps.name, supportedTypes.Contains(ps.GetType()) ? UpdateAction.updated : UpdateAction.not_restored)))
            .Union(createdItems.Select(ps => KeyValuePair.Create(ps.path + "/" + ps.name, supportedTypes.Contains(ps.GetType()) ? UpdateAction.created : UpdateAction.not_restored)))
            .ToArray();
    }

    /// <summary>
    /// Example: new {a, b changed, c} and live {a, b, d} give removed {d}, updated {new b}, created
    /// {c} and updatedLive {live b}. Item a is unchanged and appears in none of the sets. ToList
    /// materializes each set so the comparers run once.
    /// </summary>
    internal void DiffSettings(IEnumerable<gpoPolicySetting> newItems, IEnumerable<gpoPolicySetting> currentItems,
        out IEnumerable<gpoPolicySetting> removedItems,
        out IEnumerable<gpoPolicySetting> updatedItems,
        out IEnumerable<gpoPolicySetting> createdItems,
        out IEnumerable<gpoPolicySetting> updatedLiveItems)
    {
        var keyComparer = new KeyComparer();
        var diffComparer = new DiffComparer(_graphComparator);

        removedItems = currentItems.Except(newItems, keyComparer).ToList();

        // DiffComparer counts two items as equal only when their keys match and their contents
        // differ. This Intersect therefore yields new items that replace a changed live item.
        updatedItems = newItems.Intersect(currentItems, diffComparer).ToList();

        createdItems = newItems.Except(currentItems, keyComparer).ToList();

        // Yields the live counterpart of each updated item, which the registry service receives
        // alongside the new versions.
        updatedLiveItems = currentItems.Intersect(updatedItems, keyComparer).ToList();
    }

    /// <summary>
    /// Reads the container's versionNumber, adds one and writes back only that attribute. For
    /// example, a stored value of 7 is written and returned as 8.
    /// </summary>
    public async Task<int> IncrementGpcVersionNumberAsync(string domainId, string gpcDn)
    {
        var domain = await _domainManager.GetByIdAsync(domainId);

        // The container's DN is resolved to its objectGuid, which forms the object path for the
        // request service.
        var gpcID = (await _lookupService.LookupDnAsync(gpcDn, domain, 
            "objectGuid", 
            "versionNumber")).Attributes.GetGuidValue("objectGuid");

        var objectPath = GraphPath.Build(domain.ObjectPath, "directoryObjects", gpcID.ToString(), "microsoft.ad.groupPolicyContainer");

 
        var currentObject = await _requestService.GetAsync(objectPath, new string[] { "versionNumber" });

        // A missing versionNumber is read as 0, so the first increment writes 1.
        var versionNumber = currentObject.Get("versionNumber", 0) + 1;

        
        var patchObject = new GraphObject();
        patchObject.Set("versionNumber", versionNumber);

        _logger.Debug($"GP Container {gpcDn} increment versionNumber: {versionNumber}");

        await _requestService.UpdateAsync(objectPath, patchObject, false);

        return versionNumber;
    }


    #endregion
}
#endregion
