/*
 * Manages the per-domain-controller settings objects used by forest recovery, standalone restore
 * and backup jobs, reading and writing them through the graph request service. Settings are
 * fetched by id and cast to a derived type chosen by their recoveryMethod value. Changing the
 * method builds a default object of the new type, copies matching existing values onto it, and
 * writes it back to the same path. Creation methods reject a name and job pair that already has
 * settings, create the object, link it into the job's controllers collection and, for restore
 * types, link an explicit backup or the latest one found. Other members remap IP addresses inside
 * settings, pick a replication partner among backed-up controllers, and split a DNS server list
 * into preferred and alternate addresses.
 */
#nullable enable
namespace Cyverex.ServiceManager.ForestRecovery;

using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// Domain controller recovery settings service.
/// </summary>
public class DomainControllerService : IDomainControllerService
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IQueryFactory queryFactory;
    private readonly IRequestService requestService;
    /// <summary>
    /// Finds the newest backup for a controller name per storage type; used only by
    /// LinkLastBackupAsync.
    /// </summary>
    private readonly IForestBackupLookup backupLookup;
    /// <summary>
    /// Supplies the restore system job template whose soft link is stored on every new settings
    /// object.
    /// </summary>
    private readonly IForestJobsTemplates forestJobsTemplates;
    private readonly ICloudDeploymentService cloudDeploymentService;

    /// <summary>
    /// Initializes an instance of the <see cref="DomainControllerService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="schema">The schema instance.</param>
    /// <param name="requestService">Request service instance.</param>
    /// <param name="backupLookup">The backup lookup.</param>
    /// <param name="queryFactory">The query factory instance.</param>
    /// <param name="cloudDeploymentService">A cloud deployment service instance.</param>
    /// <param name="forestJobsTemplates">The forest job templates.</param>
    public DomainControllerService(ILog logger, ISchema schema, IRequestService requestService, IForestBackupLookup backupLookup, IQueryFactory queryFactory, ICloudDeploymentService cloudDeploymentService, IForestJobsTemplates forestJobsTemplates)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.backupLookup = backupLookup;
        this.schema = schema;
        this.forestJobsTemplates = forestJobsTemplates;
        this.queryFactory = queryFactory;
        this.cloudDeploymentService = cloudDeploymentService;
    }

    /// <summary>
    /// Change controller recovery method for a given setting.
    /// </summary>
    /// <param name="settingId">The settings to change.</param>
    /// <param name="method">The recovery  method.</param>
    /// <returns>The forest recovery settings.</returns>
    public async Task<forestRecoveryDCSettings> ChangeRecoveryMethodAsync(string settingId, controllerRecoveryMethod method)
    {
        // The stored settings are cast by their current recoveryMethod, so previousMethod reflects
        // what is persisted, not what the caller believes.
        var settings = await this.GetForestSettingsAsync(settingId);
        var previousMethod = settings.recoveryMethod;

        // Changing to the same method is a no-op and returns the settings unchanged, with no
        // request made.
        if (previousMethod == method)
        {
            return settings;
        }

        // Get the updated DC info in the event the backup assignment changes.
        var filter = $"{nameof(persistentDomainController.name)} eq '{EscapeFilterValue(settings.name)}' and {nameof(persistentDomainController.lastSnapshot)} eq true";
        // Looks for the backed-up controller record with this name that is flagged as the last
        // snapshot, so the rebuilt settings use current controller data (IP, paths, DNS metadata)
        // when a backup exists.
        var backupInfo = await this.requestService.SearchFirstAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });
        // When no backed-up record matches, the controller details are derived from the existing
        // settings instead.
        var controller = backupInfo?.ConvertControllerInfo() ?? settings.ConvertControllerInfo();

        // get the corresponding recovery job
        var recoveryJob = await this.requestService.GetAsync<job>(GraphPath.Build(GraphPath.Jobs, settings.jobId), new[] { nameof(job.objectPath), nameof(job.objectType) });
        // Builds a fresh object of the type for the new method, with default paths, credentials
        // and system job filled in.
        var newSettings = await this.AllocateDefaultForestSettingsAsync(controller, method, recoveryJob);

        // These three keys belong to the new method and must not be copied back from the old
        // settings, otherwise the old type, system job and method would overwrite the new ones.
        settings.Remove(nameof(settings.objectType));
        settings.Remove(nameof(settings.dCRecoverySystemJob));
        settings.Remove(nameof(settings.recoveryMethod));

        // Reflection on the new type decides which of the old keys can carry over; keys the new
        // type lacks are dropped.
        var props = newSettings.GetType().GetProperties();

        foreach (var patchItem in settings)
        {
            var name = patchItem.Key;

            // Match is case-insensitive and limited to writable properties. For example, an old
            // targetHostName value is kept, but a backup-only key is skipped when the new type has
            // no such property.
            if (props.FirstOrDefault(p => p.CanWrite && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is not null)
            {
                newSettings.Set(name, patchItem.Value, preserveNulls: true);
            }
        }

        // The rebuilt object replaces the contents at the existing settings path, so the settings
        // keep their identity and job link while changing type.
        await this.requestService.UpdateAsync(settings.GetObjectPath(), newSettings, false);

        // Leaving a restore-from-backup type for removeDC drops the backup link; a failure here is
        // only logged so the method change still completes.
        if (method == controllerRecoveryMethod.removeDC && settings is restoreFromBackupFRDCSettings)
        {
            try
            {
                await this.AssignBackupAsync(settings.objectPath, null);
            }
            catch (Exception ex)
            {
                this.logger.Warn("Failed to unlink backup from settings " + settings.name, ex);
            }
        }

        // Re-reading makes CastSettings return the object as its new derived type, which the
        // following type check depends on.
        var updatedSettings = await this.GetForestSettingsAsync(settingId);

        // If the previous method was remove then link the latest backup
        if (previousMethod == controllerRecoveryMethod.removeDC)
        {
            if (updatedSettings is restoreFromBackupFRDCSettings newRestoreSettings)
            {
                await this.LinkLastBackupAsync(settings.name, newRestoreSettings.GetObjectPath(), method == controllerRecoveryMethod.restoreFromBackup);
            }
        }

        return updatedSettings;
    }

    /// <summary>
    /// Gets the forest recovery settings spanning the plan.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <returns>The collection of forest recovery settings of the plan.</returns>
    public async Task<IEnumerable<forestRecoveryDCSettings>> GetPlanControllerSettingsAsync(string jobId)
    {
        // The path casts the job to the forest recovery job type before navigating to its
        // controllers; each result is then cast to its derived settings type by recovery method
        // and materialized into an array.
        return (await this.requestService.SearchAllAsync(GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.forestRecoveryJob", "controllers")))
            .Select(a => this.CastSettings(a))
            .ToArray();
    }

    /// <summary>
    /// Changes the recovery settings.
    /// </summary>
    /// <param name="settingId">The id of the forest settings object instance.</param>
    /// <param name="newMethod">The new recovery method.</param>
    /// <param name="targetUserName">The optional target user name of the domain controller.</param>
    /// <param name="targetUserPassword">The optional target user password of the domain controller.</param>
    /// <param name="dsrmPassword">The optional DSRM password.</param>
    /// <param name="dnsServerInstallation">The dns server installation setting.</param>
    /// <param name="preferredDnsServer">The optional preferred dns server address.</param>
    /// <returns>The changed setting.</returns>
    public async Task<forestRecoveryDCSettings> ChangeRecoverySettingsAsync(
        string settingId,
        controllerRecoveryMethod newMethod,
        string? targetUserName = null,
        string? targetUserPassword = null,
        string? dsrmPassword = null,
        dnsServerInstallationSettings dnsServerInstallation = dnsServerInstallationSettings.dontChange,
        string? preferredDnsServer = null)
    {
        // Settings are read first so that the previous method can be compared and the property
        // list taken from the right type.
        var settings = await this.GetForestSettingsAsync(settingId);
        var previousMethod = settings.recoveryMethod;

        // none means "keep the current method", so only the other fields are updated.
        if (newMethod is controllerRecoveryMethod.none)
        {
            newMethod = previousMethod;
        }

        // A method change goes through ChangeRecoveryMethodAsync and the returned object, already
        // of the new type, is used for the property check below.
        if (newMethod != previousMethod)
        {
            settings = await this.ChangeRecoveryMethodAsync(settingId, newMethod);
        }

        var patch = new GraphObject();
        // The property list comes from the possibly new settings type, so fields the type does not
        // define are silently ignored.
        var props = settings.GetType().GetProperties();

        void Update(string name, object? value)
        {
            // Adds a field to the patch only when a value is given and the settings type has a
            // property of that name, case-insensitive; for example a DSRM password is ignored for
            // a type without dSRMPassword.
            if (value is not null && props.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                patch.Set(name, value);
            }
        }

        if (!string.IsNullOrEmpty(targetUserName))
        {
            Update(nameof(installADFRDCSettings.targetHostUserName), targetUserName);
        }

        if (!string.IsNullOrEmpty(targetUserPassword))
        {
            Update(nameof(installADFRDCSettings.targetHostUserPassword), targetUserPassword);
        }

        if (!string.IsNullOrEmpty(dsrmPassword))
        {
            Update(nameof(installADFRDCSettings.dSRMPassword), dsrmPassword);
        }

        if (!string.IsNullOrEmpty(preferredDnsServer))
        {
            Update(nameof(restoreFromBackupFRDCSettings.dNSClientServerAddress), preferredDnsServer);
        }

        if (dnsServerInstallation != dnsServerInstallationSettings.dontChange)
        {
            // install maps to true and any other value except dontChange maps to false.
            Update(nameof(installADFRDCSettings.installDnsServer), dnsServerInstallation == dnsServerInstallationSettings.install);
        }

        // A request and a re-read happen only when at least one field was patched; otherwise the
        // already loaded settings are returned.
        if (!patch.IsEmpty())
        {
            await this.requestService.UpdateAsync(settings.GetObjectPath(), patch);
            return await this.GetForestSettingsAsync(settingId);
        }

        return settings;
    }

    /// <summary>
    /// Creates a controller forest recovery settings.
    /// </summary>
    /// <param name="controller">The controller instance.</param>
    /// <param name="method">The recovery method.</param>
    /// <param name="job">The job instance to use.</param>
    /// <param name="backup">The backup to use.</param>
    /// <returns>The created settings.</returns>
    /// <exception cref="ConflictException">When a setting for the specified controller already exists.</exception>
    public async Task<forestRecoveryDCSettings> CreateForestRecoverySettingsAsync(DomainController controller, controllerRecoveryMethod method, forestRecoveryJob job, backupSet? backup)
    {
        var name = controller.Name;
        // Uniqueness is by controller name within one job; single quotes are doubled so a name
        // like O'Brien becomes O''Brien inside the filter literal.
        var filter = new FilterOption($"{nameof(forestRecoveryDCSettings.name)} eq '{EscapeFilterValue(name)}' and {nameof(forestRecoveryDCSettings.jobId)} eq '{EscapeFilterValue(job.id)}'");

        // Any existing settings entry of any type for this name and job counts as a conflict.
        if (await this.requestService.SearchFirstAsync(GraphPath.JobSettings, options: new[] { filter }) is not null)
        {
            throw new ConflictException(string.Format(Resources.Errors.Forest_ControllerAlreadyAdded, name));
        }

        // The default object is built before creation so the server stores the full set of
        // defaults in one create call.
        var settings = await this.AllocateDefaultForestSettingsAsync(controller, method, job);
        var created = await this.requestService.CreateAsync(GraphPath.JobSettings, settings);
        // The created settings only become part of the plan once linked into the job's controllers
        // collection.
        await this.requestService.LinkAsync(GraphPath.Build(job.GetObjectPath(), "controllers"), created.GetObjectPath());

        // Only restore-from-backup settings types take a backup; other methods skip the backup
        // step entirely.
        if (settings is restoreFromBackupFRDCSettings)
        {
            if (backup is not null)
            {
                await this.AssignBackupAsync(created.GetObjectPath(), backup);
            }
            else if (!job.IsObjectType("cyverex.graph.standbyForestRecoveryJob")) // An auto link blows up on standby
            {
                // Standby jobs are excluded from the automatic latest-backup link; local-disk
                // backups qualify only for the restoreFromBackup method.
                await this.LinkLastBackupAsync(name, created.GetObjectPath(), method == controllerRecoveryMethod.restoreFromBackup);
            }
        }

        // Merging the created object adds the server-assigned fields, such as the object path, to
        // the locally built settings that are returned.
        settings.Merge(created);
        return settings;
    }

    /// <summary>
    /// Creates a controller restore settings for standalone restore.
    /// </summary>
    /// <param name="controller">The controller instance.</param>
    /// <param name="jobId">The job id.</param>
    /// <returns>The created settings.</returns>
    /// <exception cref="ConflictException">When a setting for the specified controller already exists.</exception>
    public async Task<singleDCRestoreSettings> CreateControllerRestoreSettingsAsync(DomainController controller, string jobId)
    {
        // Unpacks the controller's name, site, domain, forest and global catalog flag for the
        // private overload that does the work.
        return await this.CreateControllerRestoreSettingsAsync(controller.Name, controller.SiteName, controller.DomainName, controller.ForestName, controller.IsGC, jobId);
    }

    /// <summary>
    /// Creates a backup settings entry for a controller to include in backup.
    /// </summary>
    /// <param name="controller">The controller instance.</param>
    /// <param name="jobId">The job id.</param>
    public async Task CreateBackupSettingsAsync(domainController controller, string jobId)
    {
        // Same name-and-job uniqueness rule as for recovery settings, applied to the backup
        // settings collection.
        var filter = new FilterOption($"{nameof(forestRecoveryDCSettings.name)} eq '{EscapeFilterValue(controller.name)}' and {nameof(forestRecoveryDCSettings.jobId)} eq '{EscapeFilterValue(jobId)}'");
        var settings = await this.requestService.SearchFirstAsync<backupDCSettings>(GraphPath.JobSettings, options: new[] { filter });

        if (settings is not null)
        {
            throw new ConflictException(string.Format(Resources.Errors.Forest_ControllerAlreadyAdded, controller.name));
        }

        // New backup settings never install an agent and leave backup retention unset.
        settings = new backupDCSettings
        {
            jobId = jobId,
            name = controller.name,
            siteName = controller.siteName,
            domainName = controller.domainName,
            forestName = controller.forestName,
            agentDeploymentSetting = agentDeploymenOption.noInstallation,
            performBackupRetention = null,
        };

        settings = await this.requestService.CreateAsync<backupDCSettings>(GraphPath.JobSettings, settings);
        // The created entry is linked into the controllers collection of the job cast as a domain
        // controllers backup job.
        await this.requestService.LinkAsync(GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob", "controllers"), settings.GetObjectPath());
    }

    /// <summary>
    /// Gets the replication partner of the specified controller.
    /// </summary>
    /// <param name="controller">The controller instance.</param>
    /// <returns>The replication partner name if found.</returns>
    public async Task<string?> GetReplicationPartnerAsync(persistentDomainController controller)
    {
        var siteName = controller.siteName;
        var controllerName = controller.name;
        var domainName = controller.domainName;
        var backupId = controller.backupSetId;
        string? filter = null;

        // With a backup set id, candidates are limited to controllers from that same backup set in
        // the same domain, excluding the controller itself.
        if (!string.IsNullOrEmpty(backupId))
        {
            filter = $"{nameof(persistentDomainController.backupSetId)} eq '{EscapeFilterValue(backupId)}' and {nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
        }
        else
        {
            filter = $"{nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
        }

        // Searches all backed-up controller records matching the filter, not only the last
        // snapshot.
        var items = await this.requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });

        // When the backup-set search finds nothing, it retries across all backed-up controllers of
        // the domain, so a partner from another backup set can still be found.
        if (!items.Any() && !string.IsNullOrEmpty(backupId))
        {
            filter = $"{nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
            items = await this.requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });
        }

        // OrderByDescending puts true before false, so a partner in the same site wins. For
        // example, for DC1 in site A with candidates DC2 in site B and DC3 in site A, DC3 is
        // returned; with no candidates the result is null.
        return items
            .OrderByDescending(a => a.siteName.Equals(siteName))
            .FirstOrDefault()?.name;
    }

    /// <summary>
    /// Gets the replication partner of the specified controller.
    /// </summary>
    /// <param name="siteName">The site of the controller.</param>
    /// <param name="controllerName">The controller name.</param>
    /// <param name="domainName">The controller domain.</param>
    /// <param name="backupId">Optional backup id which is preferred for lookup.</param>
    /// <returns>The replication partner name if found.</returns>
    public async Task<string?> GetReplicationPartnerAsync(string siteName, string controllerName, string domainName, string? backupId)
    {
        // Same lookup as the overload taking a persistentDomainController, with the values passed
        // in directly.
        string? filter = null;

        if (!string.IsNullOrEmpty(backupId))
        {
            filter = $"{nameof(persistentDomainController.backupSetId)} eq '{EscapeFilterValue(backupId)}' and {nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
        }
        else
        {
            filter = $"{nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
        }

        var items = await this.requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });

        if (!items.Any() && !string.IsNullOrEmpty(backupId))
        {
            filter = $"{nameof(persistentDomainController.name)} ne '{EscapeFilterValue(controllerName)}' and {nameof(persistentDomainController.domainName)} eq '{EscapeFilterValue(domainName)}'";
            items = await this.requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers, options: new[] { new FilterOption(filter) });
        }

        // Same-site candidates sort first; null is returned when no other controller of the domain
        // was found.
        return items
            .OrderByDescending(a => a.siteName.Equals(siteName))
            .FirstOrDefault()?.name;
    }

    /// <summary>
    /// Map host names with addresses settings.
    /// </summary>
    /// <param name="settingsId">The settings id for mapping.</param>
    /// <param name="ipMap">The ip map to work by.</param>
    /// <param name="customForwarder">The optional custom forwarder to include if null or empty then it will be excluded.</param>
    /// <returns>A task instance.</returns>
    public async Task MapHostAsync(string settingsId, Dictionary<string, string> ipMap, string? customForwarder = null)
    {
        string ReplaceIp(string? value)
        {
            if (!string.IsNullOrEmpty(value) && ipMap.TryGetValue(value, out var newValue))
            {
                return newValue;
            }

            return value!;
        }

        // Replaces mapped entries in place and returns the same list; null or empty lists are
        // returned as they are.
        List<string> ReplaceItems(List<string>? items)
        {
            if (items is not { } || !items.Any())
            {
                return items!;
            }

            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] is not null && ipMap.TryGetValue(items[i], out var value))
                {
                    items[i] = value;
                }
            }

            return items;
        }

        // Appends the forwarder only when no entry equals it case-insensitively, so repeated calls
        // do not add duplicates.
        List<string> CustomForwarder(List<string>? items, string target)
        {
            if (items is null)
            {
                return new List<string>() { target };
            }

            var index = items.FindIndex(s => s is not null && s.Equals(target, StringComparison.OrdinalIgnoreCase));

            if (index == -1)
            {
                items.Add(target);
            }

            return items;
        }

        // A null or empty map ends the method before any settings are read or written.
        if (ipMap?.Any() != true)
        {
            return;
        }

        var settings = await this.GetForestSettingsAsync(settingsId);
        var patch = new GraphObject();

        // Remove-DC settings carry no host or DNS data, so nothing is patched for them.
        if (settings is removeADFRDCSettings)
        {
            return;
        }

        if (settings is restoreFromBackupFRDCSettings settingsFromBackup)
        {
            // ToList gives a working copy, so the replacements are applied to a new list that then
            // goes into the patch.
            var forwarders = settingsFromBackup.customDnsForwarders?.ToList() ?? new List<string>();
            forwarders = ReplaceItems(forwarders);

            if (!string.IsNullOrEmpty(customForwarder))
            {
                forwarders = CustomForwarder(forwarders, customForwarder!);
            }

            // Empty entries are removed before the forwarders are written, and the property is
            // always patched for these settings, even with an empty array.
            patch.Set(nameof(settingsFromBackup.customDnsForwarders), forwarders.Where(a => !string.IsNullOrEmpty(a)).ToArray());

            // Alternate DNS addresses are patched only when some exist; null entries are dropped
            // after remapping.
            var dnsAddresses = settingsFromBackup.alternateDNSServerAddresses?.ToList();

            if (dnsAddresses is not null && dnsAddresses.Any())
            {
                dnsAddresses = ReplaceItems(dnsAddresses);
                patch.Set(nameof(settingsFromBackup.alternateDNSServerAddresses), dnsAddresses.Where(a => a is not null).ToArray());
            }

            if (settingsFromBackup.dNSClientServerAddress is not null)
            {
                patch.Set(nameof(settingsFromBackup.dNSClientServerAddress), ReplaceIp(settingsFromBackup.dNSClientServerAddress));
            }

            // Each zone delegation's address and name server are remapped on the loaded objects,
            // and the whole collection is then written back through the patch.
            if (settingsFromBackup.customDnsZoneDelegations?.Any() == true)
            {
                foreach (var item in settingsFromBackup.customDnsZoneDelegations)
                {
                    item.Set(nameof(item.ipAddress), ReplaceIp(item.ipAddress));
                    item.Set(nameof(item.nameServer), ReplaceIp(item.nameServer));
                }

                patch.Set(nameof(settingsFromBackup.customDnsZoneDelegations), settingsFromBackup.customDnsZoneDelegations);
            }
        }

        // For these two types the target host credentials are cleared, since the target host
        // changes with the remapped address.
        if (settings is alternateRestoreFRDCSettings)
        {
            patch.Set(nameof(installADFRDCSettings.targetHostUserName), null, preserveNulls: true);
            patch.Set(nameof(installADFRDCSettings.targetHostUserPassword), null, preserveNulls: true);
        }

        if (settings is installADFromMediaFRDCSettings)
        {
            patch.Set(nameof(installADFRDCSettings.targetHostUserName), null, preserveNulls: true);
            patch.Set(nameof(installADFRDCSettings.targetHostUserPassword), null, preserveNulls: true);
        }

        // Without a target host name the original IP address, remapped, becomes the target;
        // otherwise the existing target is remapped.
        if (string.IsNullOrEmpty(settings.targetHostName))
        {
            patch.Set(nameof(settings.targetHostName), ReplaceIp(settings.originalIpAddress));
        }
        else
        {
            patch.Set(nameof(settings.targetHostName), ReplaceIp(settings.targetHostName));
        }

        // A failed update is logged as an error and not rethrown, so callers continue after a
        // failed remap; each mapping is logged only after a successful update.
        try
        {
            await this.requestService.UpdateAsync(settings.objectPath, patch);

            foreach (var item in ipMap)
            {
                this.logger.Info($"IP {item.Key} was updated to {item.Value}. DC: {settings.name}");
            }
        }
        catch (Exception ex)
        {
            this.logger.Error("Failed to remap IP addresses. DC: " + settings.name, ex);
        }
    }

    /// <summary>
    /// Assigns a backup to a given settings path.
    /// </summary>
    /// <param name="settingsPath">The settings path.</param>
    /// <param name="backup">The optional backup object.</param>
    /// <returns>Tak task instance.</returns>
    public async Task AssignBackupAsync(string settingsPath, backupSet? backup)
    {
        // The backup link is the backup navigation property under the settings path.
        var path = GraphPath.Build(settingsPath, nameof(restoreFromBackupFRDCSettings.backup));

        // A null backup or one without an object path removes the existing link instead of adding
        // one.
        if (string.IsNullOrEmpty(backup?.objectPath))
        {
            await this.requestService.UnlinkAsync(path, null);
        }
        else
        {
            await this.requestService.LinkAsync(path, backup?.objectPath);

            // For an encrypted backup with a passphrase, the passphrase is also written onto the
            // settings so the restore can open it.
            if (backup!.isEncrypted && !string.IsNullOrEmpty(backup.passphrase))
            {
                var patch = new GraphObject();
                patch.Set(nameof(backup.passphrase), backup.passphrase);
                await this.requestService.UpdateAsync(settingsPath, patch);
            }
        }
    }

    /// <summary>
    /// Gets the setting backup if any.
    /// </summary>
    /// <param name="settingsPath">The invited setting path to gather the backup from.</param>
    /// <returns>The loaded backup if any.</returns>
    public async Task<backupSet?> GetSettingsBackupAsync(string settingsPath)
    {
        if (string.IsNullOrEmpty(settingsPath))
        {
            return null;
        }

        var requestPath = this.queryFactory.CreatePath(settingsPath);

        // Settings types without a backup navigation property return null without a request being
        // made.
        if (this.schema.GetNavigationProperty(requestPath.EntityType, nameof(restoreFromBackupFRDCSettings.backup)) is not { })
        {
            return null;
        }

        var backupPath = GraphPath.Build(settingsPath, nameof(restoreFromBackupFRDCSettings.backup));
        // TryGetAsync is used, so the result is null when no backup is linked.
        return await this.requestService.TryGetAsync<backupSet>(backupPath);
    }

    /// <summary>
    /// Gets the forest settings for a given id.
    /// </summary>
    /// <param name="id">The settings id.</param>
    /// <returns>The forest recovery settings.</returns>
    public async Task<forestRecoveryDCSettings> GetForestSettingsAsync(string id)
    {
        // Reads the raw settings object and casts it to the derived type matching its recovery
        // method.
        var settings = await this.requestService.GetAsync(GraphPath.Build(GraphPath.JobSettings, id));
        return this.CastSettings(settings);
    }

    private forestRecoveryDCSettings CastSettings(GraphObject settings)
    {
        // A missing recoveryMethod reads as none and falls through to the base settings type.
        var recoveryMethod = settings.Get(nameof(forestRecoveryDCSettings.recoveryMethod), controllerRecoveryMethod.none);

        if (recoveryMethod == controllerRecoveryMethod.restoreFromBackup)
        {
            return settings.ToDerivedType<inplaceRestoreFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.restoreToCleanOS)
        {
            return settings.ToDerivedType<alternateRestoreFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.promoteADFromBackup)
        {
            return settings.ToDerivedType<installADFromMediaFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.promoteAD)
        {
            return settings.ToDerivedType<installADFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.depromoteAD)
        {
            return settings.ToDerivedType<uninstallADFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.repromoteAD)
        {
            return settings.ToDerivedType<reinstallADFRDCSettings>(this.schema);
        }

        if (recoveryMethod == controllerRecoveryMethod.removeDC)
        {
            return settings.ToDerivedType<removeADFRDCSettings>(this.schema);
        }

        // Unknown or none methods keep the base type, so type checks for derived settings fail for
        // them.
        return settings.ToDerivedType<forestRecoveryDCSettings>(this.schema);
    }

    private async Task<forestRecoveryDCSettings> AllocateDefaultForestSettingsAsync(DomainController controller, controllerRecoveryMethod method, job job)
    {
        // The system job template is requested before the method is checked, so it is fetched even
        // when an unsupported method then throws.
        var systemJob = await this.GetRestoreSystemJobAsync(method);
        var name = controller.Name;
        var domainName = controller.DomainName;
        var forestName = controller.ForestName;
        // The first IP of the controller becomes both the original address and, for several
        // methods, the target host name; it is null when no IP configuration exists.
        var currentIp = controller.IpConfig?.ipAddresses.FirstOrDefault();
        // The flag is never set to true here, so methods using it always set the target host to
        // the current IP address.
        var useOriginalHostName = false;

        forestRecoveryDCSettings? settings = null;

        // Each method picks its settings type; missing database, log and SYSVOL paths default to
        // the standard folders under %SYSTEMROOT%, and credentials for the promote and demote
        // methods come from the domain, falling back to the forest.
        if (method == controllerRecoveryMethod.restoreFromBackup)
        {
            settings = new inplaceRestoreFRDCSettings() { targetHostName = name };
        }
        else if (method == controllerRecoveryMethod.restoreToCleanOS)
        {
            settings = new alternateRestoreFRDCSettings
            {
                databasePath = controller.DatabasePath ?? "%SYSTEMROOT%\\NTDS",
                logPath = controller.LogsPath ?? "%SYSTEMROOT%\\NTDS",
                sYSVOLPath = controller.SysVolPath ?? "%SYSTEMROOT%\\SYSVOL",
                customDnsForwarders = this.GetForwarders(controller.DnsMetadata?.forwarders),
                targetHostName = useOriginalHostName ? null : currentIp, // Use the current ip for lookup
            };
        }
        else if (method == controllerRecoveryMethod.promoteADFromBackup)
        {
            var credential = await this.GetCredentialsAsync(domainName, forestName);

            settings = new installADFromMediaFRDCSettings
            {
                databasePath = controller.DatabasePath ?? "%SYSTEMROOT%\\NTDS",
                logPath = controller.LogsPath ?? "%SYSTEMROOT%\\NTDS",
                sYSVOLPath = controller.SysVolPath ?? "%SYSTEMROOT%\\SYSVOL",
                installDnsServer = controller.IsDNS,
                customDnsForwarders = this.GetForwarders(controller.DnsMetadata?.forwarders),
                skipChecks = true,
                setAsGlobalCatalogServer = true,
                domainUserName = credential?.name,
                domainUserPassword = credential?.password,
                targetHostName = useOriginalHostName ? null : currentIp, // Use the current ip for lookup
            };
        }
        else if (method == controllerRecoveryMethod.promoteAD)
        {
            var credentials = await this.GetCredentialsAsync(domainName, forestName);

            settings = new installADFRDCSettings()
            {
                databasePath = controller.DatabasePath ?? "%SYSTEMROOT%\\NTDS",
                logPath = controller.LogsPath ?? "%SYSTEMROOT%\\NTDS",
                sYSVOLPath = controller.SysVolPath ?? "%SYSTEMROOT%\\SYSVOL",
                installDnsServer = controller.IsDNS,
                skipChecks = true,
                setAsGlobalCatalogServer = true,
                domainUserName = credentials?.name,
                domainUserPassword = credentials?.password,
                targetHostName = useOriginalHostName ? null : currentIp, // Use the current ip for lookup,
            };
        }
        else if (method == controllerRecoveryMethod.depromoteAD)
        {
            var credentials = await this.GetCredentialsAsync(domainName, forestName);

            settings = new uninstallADFRDCSettings
            {
                targetHostName = name,
                domainUserName = credentials?.name,
                domainUserPassword = credentials?.password,
            };
        }
        else if (method == controllerRecoveryMethod.repromoteAD)
        {
            var credentials = await this.GetCredentialsAsync(domainName, forestName);

            settings = new reinstallADFRDCSettings
            {
                targetHostName = name,
                databasePath = controller.DatabasePath ?? "%SYSTEMROOT%\\NTDS",
                logPath = controller.LogsPath ?? "%SYSTEMROOT%\\NTDS",
                sYSVOLPath = controller.SysVolPath ?? "%SYSTEMROOT%\\SYSVOL",
                installDnsServer = controller.IsDNS,
                skipChecks = true,
                setAsGlobalCatalogServer = true,
                domainUserName = credentials?.name,
                domainUserPassword = credentials?.password,
            };
        }
        else if (method == controllerRecoveryMethod.removeDC)
        {
            settings = new removeADFRDCSettings();
        }
        else
        {
            // none and any other method without a settings type cause NotImplementedException.
            throw new NotImplementedException($"Method {method} is not implemented");
        }

        // These common fields are set last on every settings type; new settings never install an
        // agent and start with no verification result.
        settings!.dCRecoverySystemJob = systemJob;
        settings.jobId = job.id;
        settings.name = name;
        settings.siteName = controller.SiteName;
        settings.domainName = controller.DomainName;
        settings.forestName = controller.ForestName;
        settings.agentDeploymentSetting = agentDeploymenOption.noInstallation;
        settings.lastVerificationStatus = executionResult.none;
        settings.originalIpAddress = currentIp;
        settings.originalOsVersion = controller.OsVersion;
        return settings;
    }

    private string[]? GetForwarders(string[]? forwarders)
    {
        var result = new[] { (forwarders ?? Enumerable.Empty<string>()).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToArray() }
            .Where(a => a.Any())
            .FirstOrDefault();

        if (result is not null && result.Length == 0)
        {
            return null;
        }

        return result;
    }

    private async Task<softLink?> GetRestoreSystemJobAsync(controllerRecoveryMethod method)
    {
        // The template is turned into a soft link; when no template is returned the settings get a
        // null system job.
        var job = await this.forestJobsTemplates.CreateRestoreSystemJobAsync(method);
        return job?.ToSoftLink();
    }

    private async Task<singleDCRestoreSettings> CreateControllerRestoreSettingsAsync(string name, string siteName, string domainName, string forestName, bool isGC, string jobId)
    {
        // Rejects a second restore entry for the same controller name in the same job.
        var filter = new FilterOption($"{nameof(forestRecoveryDCSettings.name)} eq '{EscapeFilterValue(name)}' and {nameof(forestRecoveryDCSettings.jobId)} eq '{EscapeFilterValue(jobId)}'");

        if (await this.requestService.SearchFirstAsync(GraphPath.JobSettings, options: new[] { filter }) is not null)
        {
            throw new ConflictException(string.Format(Resources.Errors.Forest_ControllerAlreadyAdded, name));
        }

        // Standalone restore always uses the restore-from-backup system job.
        var systemJob = await this.GetRestoreSystemJobAsync(controllerRecoveryMethod.restoreFromBackup);

        var settings = new inplaceRestoreSingleDCSettings
        {
            jobId = jobId,
            name = name,
            siteName = siteName,
            domainName = domainName,
            forestName = forestName,
            agentDeploymentSetting = agentDeploymenOption.noInstallation,
            dCRecoverySystemJob = systemJob,
            authoritativeRestore = null,
        };

        // Creates the in-place single controller restore settings and links them into the
        // controllers collection of the job cast as a domain controllers recovery job.
        var created = await this.requestService.CreateAsync(GraphPath.JobSettings, settings);
        await this.requestService.LinkAsync(GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersRecoveryJob", "controllers"), created.GetObjectPath());
        // The latest backup is linked with local-disk backups allowed; a lookup failure is only
        // logged.
        await this.LinkLastBackupAsync(name, created.GetObjectPath(), true);

        // Adds the server-assigned fields to the returned settings object.
        settings.Merge(created);
        return settings;
    }

    private async Task<passwordCredential?> GetCredentialsAsync(string domainName, string forestName)
    {
        // Credentials stored for the domain take precedence; forest-level credentials are tried
        // only when the domain has none or the domain name is empty.
        if (!string.IsNullOrEmpty(domainName))
        {
            var credential = await this.GetDomainCredentialsAsync($"name eq '" + EscapeFilterValue(domainName) + "'");

            if (credential is not null)
            {
                return credential;
            }
        }

        // Falls back to a managed partition whose forest name matches; null is returned when
        // neither lookup finds a credential.
        if (!string.IsNullOrEmpty(forestName))
        {
            var credential = await this.GetDomainCredentialsAsync($"forestName eq '" + EscapeFilterValue(forestName) + "'");

            if (credential is not null)
            {
                return credential;
            }
        }

        return null;
    }

    private async Task<passwordCredential?> GetDomainCredentialsAsync(string filter)
    {
        var credentialFilter = new FilterOption(filter);
        // The credential navigation is expanded so the first matching managed partition arrives
        // with its credential in one request; a missing partition gives null.
        var credentialsExpand = new ExpandOption(nameof(managedPartition.credential));
        return (await this.requestService.SearchFirstAsync<managedPartition>(GraphPath.Domains, options: new QueryOption[] { credentialFilter, credentialsExpand }))?.credential;
    }

    private async Task LinkLastBackupAsync(string dcName, string settingsPath, bool localAllowed)
    {
        try
        {
            // Network storage backups are tried first.
            var snapshot = await this.backupLookup.GetLatestBackupAsync(dcName, storageType.network); // Off site is preferred
            // Local-disk backups are tried only when no network backup exists and localAllowed is
            // true.
            snapshot ??= localAllowed ? await this.backupLookup.GetLatestBackupAsync(dcName, storageType.local) : null; // Otherwise use local disk if allowed

            if (snapshot is not null)
            {
                await this.AssignBackupAsync(settingsPath, snapshot);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and swallowed, so creation and method changes
            // succeed without a backup link.
            this.logger.Warn("Failed to assign latest backup to " + dcName + " settings", ex);
        }
    }

    private static string? EscapeFilterValue(string? value)
    {
        // Doubles each single quote so the value stays one quoted literal in a filter expression;
        // null stays null.
        return value?.Replace("'", "''");
    }

    /// <summary>
    /// Gets a properly formatted DNS addresses to use locally and customer.
    /// </summary>
    /// <param name="dnsServers"> A collection of DNS servers to convert up.</param>
    /// <returns>The pref dns server and alternate dns servers if any.</returns>
    public static (string? preferred, string[] alternates) GetPreferredAndAlternateDNSAddresses(string[]? dnsServers)
    {
        bool IsIPv4LinkLocal(IPAddress ip)
        {
            return ip.GetAddressBytes()[0] == 169 && ip.GetAddressBytes()[1] == 254;
        }

        bool SkipLocalAddresses(IPAddress ip)
        {
            return ip != IPAddress.None
                && !ip.IsIPv6LinkLocal
                && !ip.IsIPv6SiteLocal
                && !ip.IsIPv6Multicast
                && !IsIPv4LinkLocal(ip);
        }

        int LoopbackLast(IPAddress ip)
        {
            // Loopback addresses sort behind all others; OrderBy is stable, so the remaining
            // addresses keep their input order.
            if (IPAddress.IsLoopback(ip))
            {
                // Ensure loopback is the last one.
                return 1000;
            }

            return 0;
        }

        // A null list gives no preferred address and an empty alternates array.
        if (dnsServers is null)
        {
            return (null, Array.Empty<string>());
        }

        // Strictly for DNS operations since DNS does not support link local addresses
        var items = dnsServers
            .Select(a => IPAddress.TryParse(a, out var address) ? address : IPAddress.None)
            .Where(SkipLocalAddresses)
            .Distinct()
            .OrderBy(LoopbackLast)
            .Select(a => a.ToString())
            .ToList();

        // The top address is the preferred.
        var preferred = items.Take(1).FirstOrDefault();

        // Other addresses then are considered alternates.
        var alternates = items.Skip(1).ToArray();

        return (preferred, alternates);
    }
}
