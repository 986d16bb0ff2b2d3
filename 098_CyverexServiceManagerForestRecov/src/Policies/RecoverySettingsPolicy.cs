/*
 * Validates and keeps in sync the domain controller restore settings that a forest or single-DC
 * recovery plan holds, by hooking into the modify, read and action pipeline. Before a backup is
 * linked, it checks that the backup belongs to the same host or domain, then copies the backup's
 * date, OS version, size and passphrase onto the settings; unlinking clears those values. After
 * plan actions, controller links or settings change, it resets the verification status of the plan
 * and every controller under it. Reads fill in a computed backup age, and annotation actions on
 * settings under standby plans have some form annotations removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using Enumerable = System.Linq.Enumerable;

namespace Cyverex.ServiceManager.ForestRecovery.Policies
{
    public sealed class RecoverySettingsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Schema types resolved once by name in the constructor; the hooks compare request types
        /// against them with IsEqualOrDerivedFrom, so derived types match as well.
        /// </summary>
        private readonly IEdmEntityType baseRestoreSettingsType;
        private readonly IEdmEntityType forestSettingsType;
        private readonly IEdmEntityType singleRestoreSettingsType;
        private readonly IEdmEntityType jobSettingsType;
        private readonly IEdmEntityType forestJobType;
        private readonly IEdmEntityType restoreFromBackupFRDCSettingsType;
        /// <summary>
        /// The plan's "controllers" navigation property; PostModifyAsync compares link requests
        /// against it by reference to spot controller additions and removals.
        /// </summary>
        private readonly IEdmNavigationProperty controllersProperty;

        private readonly IRequestService requestService;
        private readonly IDomainControllerService domainControllerService;
        private readonly IBackupValidator backupValidator;

        /// <summary>
        /// Settings properties that do not count as a user change: an update touching only these
        /// names skips the plan status reset in OnForestSettingsModifyAsync.
        /// </summary>
        private readonly string[] ignoredSettingsUpdateProps;

        public RecoverySettingsPolicy(ILog logger, ISchema schema, IRequestService requestService, IDomainControllerService domainControllerService, IBackupValidator backupValidator)
            : base(logger, PolicyType.SchemaExtension, BuiltinPolicyId.RecoverySettings)
        {
            this.requestService = requestService;
            this.domainControllerService = domainControllerService;
            this.backupValidator = backupValidator;

            baseRestoreSettingsType = schema.GetEntityType("cyverex.graph.restoreDCSettings");
            forestSettingsType = schema.GetEntityType("cyverex.graph.forestRecoveryDCSettings");
            singleRestoreSettingsType = schema.GetEntityType("cyverex.graph.singleDCRestoreSettings");
            jobSettingsType = schema.GetEntityType("cyverex.graph.jobSettings");
            forestJobType = schema.GetEntityType("cyverex.graph.forestRecoveryJob");
            controllersProperty = schema.GetNavigationProperty(forestJobType, "controllers");
            restoreFromBackupFRDCSettingsType = schema.GetEntityType("cyverex.graph.restoreFromBackupFRDCSettings");

            // lastVerificationStatus is listed because UpdatePlanStateAsync writes exactly that
            // property on each controller's settings, so that write is not treated as another
            // settings change. Names are matched with the default case-sensitive string
            // comparison.
            ignoredSettingsUpdateProps = new string[] { nameof(restoreDCSettings.lastVerificationStatus), nameof(restoreDCSettings.lastVerificationPath), nameof(restoreDCSettings.lastModifiedDateTime), "RestoreSettingsBackupOsVersion", "RestoreSettingsBackupSize", "RestoreSettingsBackupDateTime" };
        }

        /// <summary>
        /// Runs before the change is applied and dispatches on the request kind. Backup link and
        /// unlink are handled only for forest or single-DC settings (property name compared
        /// ignoring case). Validation failures throw BadRequestException out of this hook.
        /// </summary>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request is ModifyLinkRequest link)
            {
                if (IsBackupBasedSettings(link.LeftEntityType) && link.PropertyName.Equals("backup", StringComparison.OrdinalIgnoreCase))
                {
                    await ProcessBackupLinkAsync(link);
                }
            }
            else if (request is DeleteLinkRequest unlink)
            {
                if (IsBackupBasedSettings(unlink.LeftEntityType) && unlink.PropertyName.Equals("backup", StringComparison.OrdinalIgnoreCase))
                {
                    await ProcessBackupUnlinkAsync(unlink);
                }
            }
            else if (request is UpdateEntityRequest update)
            {
                if (update.EntityType.IsEqualOrDerivedFrom(restoreFromBackupFRDCSettingsType) || update.EntityType.IsEqualOrDerivedFrom(singleRestoreSettingsType))
                {
                    // The passphrase is checked only when the update sets it and the request is
                    // external; internal updates skip the check.
                    if (update.Item.IsValueSet(nameof(restoreFromBackupFRDCSettings.passphrase)) && update.IsExternal)
                    {
                        await ValidateBackupPassword(update);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the change is applied: controller link changes and plan updates reset that
        /// plan, and changes to forest settings or their links reset the plan that owns them.
        /// </summary>
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (request is LinkRequest linkRequest)
            {
                if (linkRequest.Property == controllersProperty)
                {
                    await UpdatePlanStateAsync(linkRequest.LeftId);
                }
                else if (linkRequest.LeftEntityType.IsEqualOrDerivedFrom(forestSettingsType))
                {
                    await OnForestSettingsLinkModifyAsync(linkRequest);
                }
            }
            else if (request is UpdateEntityRequest updateRequest)
            {
                if (request.EntityType.IsEqualOrDerivedFrom(forestJobType))
                {
                    await OnForestRecoveryPlanModifyAsync(updateRequest);
                }
                else if (request.EntityType.IsEqualOrDerivedFrom(forestSettingsType))
                {
                    await OnForestSettingsModifyAsync(updateRequest);
                }
            }
        }

        /// <summary>
        /// Reads go through PrepareRequest so backupDateTime is loaded whenever backupAge is
        /// requested, because PostGetAsync derives the age from it.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            // backupAge is not stored; it is worked out on each read. Example: backupDateTime
            // 10:00 UTC, read at 12:30 UTC, gives 02:30:00. If backupDateTime is null or not a
            // DateTimeOffset, backupAge is left unset.
            if (IsBackupBasedSettings(request.EntityType) && request.Attributes.IsSelectedOrDefault(nameof(forestRecoveryDCSettings.backupAge)))
            {
                GraphObject item = request.GetResponse().Item;
                if (item.Get<object>(nameof(forestRecoveryDCSettings.backupDateTime)) is DateTimeOffset backupDateTime)
                {
                    item.Set(nameof(forestRecoveryDCSettings.backupAge), DateTimeOffset.UtcNow - backupDateTime);
                }
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Applies only to a single-target annotation action whose result is a set of effective
        /// annotations for forest settings. Two extra reads fetch the settings' jobId and then the
        /// plan's objectType, and annotations are changed only for standby plans.
        /// </summary>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.GetResponse().Result is IEnumerable<effectiveAnnotation> annotations && !request.IsMultiTarget && request.IsAnnotationRequest(forestSettingsType))
            {
                // Dropping the last segment turns the action path into the path of the settings
                // entity itself.
                IRequestPath settingsPath = request.Path.RemoveLastSegment();
                string planId = await requestService.GetPropertyAsync<string>(settingsPath.ToString(true), nameof(restoreDCSettings.jobId));
                if (!string.IsNullOrEmpty(planId))
                {
                    string planType = await requestService.GetPropertyAsync<string>(GraphPath.Build(GraphPath.Jobs, planId), "objectType");
                    if (planType.Is("cyverex.graph.standbyForestRecoveryJob"))
                    {
                        OverrideStandbyPropertyAnnotations(settingsPath, annotations);
                    }
                }
            }
        }

        /// <summary>
        /// Uses IsSelected, so backupDateTime is added only when backupAge was requested
        /// explicitly.
        /// </summary>
        private void PrepareRequest(ReadRequest request)
        {
            if (IsBackupBasedSettings(request.EntityType) && request.Attributes.IsSelected(nameof(forestRecoveryDCSettings.backupAge)))
            {
                request.Attributes.AddSelected(nameof(forestRecoveryDCSettings.backupDateTime));
            }
        }

        /// <summary>
        /// Counts both forest recovery settings and single-DC restore settings, including derived
        /// types, as settings that can link a backup.
        /// </summary>
        private bool IsBackupBasedSettings(IEdmEntityType type)
        {
            return type.IsEqualOrDerivedFrom(forestSettingsType) || type.IsEqualOrDerivedFrom(singleRestoreSettingsType);
        }

        /// <summary>
        /// Reads the settings and only the backup fields needed for the check and the copy. For
        /// restoreFromBackup the backup's host must match the DC name; for any other recovery
        /// method the backup's domain must match the settings' domain.
        /// </summary>
        private async Task ProcessBackupLinkAsync(ModifyLinkRequest request)
        {
            IRequestPath settingsPath = request.Path.RemoveLastSegment();
            forestRecoveryDCSettings settings = await requestService.GetAsync<forestRecoveryDCSettings>(settingsPath.ToString(true));
            backupSet backup = await requestService.GetAsync<backupSet>(request.LinkPath.ToString(true), new[] { "objectName", nameof(backupSet.hostId), nameof(backupSet.hostName), nameof(backupSet.domainName), nameof(backupSet.backupDateTime), nameof(backupSet.osVersion), nameof(backupSet.size), nameof(backupSet.isEncrypted), nameof(backupSet.passphrase) });
            if (settings.recoveryMethod == controllerRecoveryMethod.restoreFromBackup)
            {
                // A backup without a host name (or a missing backup) skips the host check.
                if (!string.IsNullOrEmpty(backup?.hostName))
                {
                    string domainControllerName = settings.name;
                    // && binds tighter than ||: a match is a full case-insensitive name match, or,
                    // when only one of the names is dotted, matching first labels. Example: "DC1"
                    // against "dc1.corp.local" passes; "dc1.corp.local" against "dc1.other.local"
                    // fails because both names are dotted and differ.
                    if (!(backup.hostName.Equals(domainControllerName, StringComparison.OrdinalIgnoreCase) ||
                      domainControllerName.Contains(".") != backup?.hostName.Contains(".") &&
                      backup.hostName.Split(".").First().Equals(domainControllerName.Split(".").First(), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new BadRequestException(string.Format(Errors.Forest_WrongBackupHost, backup.GetObjectName(), domainControllerName));
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(backup?.domainName))
                {
                    string domainName = settings.domainName;
                    if (!backup.domainName.Equals(domainName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new BadRequestException(string.Format(Errors.Forest_WrongBackupHost, backup.GetObjectName(), settings.name));
                    }
                }
            }

            // Copies the backup's metadata onto the settings. Any error here is logged as a
            // warning and not rethrown, so the link goes ahead even if the copy fails.
            if (IsBackupBasedSettings(request.LeftEntityType))
            {
                try
                {
                    GraphObject values = new GraphObject();
                    values.Set(nameof(forestRecoveryDCSettings.backupDateTime), backup.backupDateTime);
                    values.Set(nameof(forestRecoveryDCSettings.backupOsVersion), backup.osVersion);
                    values.Set(nameof(forestRecoveryDCSettings.backupSize), backup.size);
                    // Only an encrypted backup passes its passphrase on; otherwise the passphrase
                    // is written as null.
                    values.Set(nameof(restoreFromBackupFRDCSettings.passphrase), backup.isEncrypted ? backup.passphrase : null, true);

                    await requestService.UpdateAsync(settings.objectPath, values, true);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to update DC settings backup info " + settings.name, ex);
                }
            }
        }

        /// <summary>
        /// Clears the date, OS version and size that ProcessBackupLinkAsync copied. Failures,
        /// including a failed settings read, are only logged.
        /// </summary>
        private async Task ProcessBackupUnlinkAsync(DeleteLinkRequest request)
        {
            IRequestPath settingsPath = request.Path.RemoveLastSegment();
            try
            {
                forestRecoveryDCSettings settings = await requestService.GetAsync<forestRecoveryDCSettings>(settingsPath.ToString(true));
                GraphObject values = new GraphObject();
                values.Set(nameof(forestRecoveryDCSettings.backupDateTime), null, true);
                values.Set(nameof(forestRecoveryDCSettings.backupOsVersion), null, true);
                values.Set(nameof(forestRecoveryDCSettings.backupSize), null, true);

                await requestService.UpdateAsync(settings.objectPath, values, true);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to clean DC settings backup info {settingsPath}", ex);
            }
        }

        /// <summary>
        /// Only changes to the plan's actions reset its verification state; other plan property
        /// updates are ignored here.
        /// </summary>
        private async Task OnForestRecoveryPlanModifyAsync(UpdateEntityRequest request)
        {
            if (request.Item.IsValueSet("actions"))
            {
                await UpdatePlanStateAsync(request.EntityId);
            }
        }

        private async Task OnForestSettingsModifyAsync(UpdateEntityRequest request)
        {
            // Returns when every changed property is in the ignored list. Example: an update
            // setting only lastVerificationStatus returns here, while one setting name and
            // lastVerificationStatus goes on.
            if (!request.Item.GetPropertyNames().Except(ignoredSettingsUpdateProps).Any())
            {
                return;
            }

            // The plan id comes from the request path when the settings were addressed under a
            // plan; otherwise it is read from the settings found by their jobSettings key.
            string jobId = request.Path.LastKeyByType(forestJobType);
            if (string.IsNullOrEmpty(jobId))
            {
                forestRecoveryDCSettings settings = await GetSettingsAsync(request.Path);
                jobId = settings?.jobId;
            }

            if (!string.IsNullOrEmpty(jobId))
            {
                await UpdatePlanStateAsync(jobId);
            }
        }

        private async Task OnForestSettingsLinkModifyAsync(LinkRequest request)
        {
            // Only the backup link matters here, compared ordinally and case-sensitively.
            if (!request.PropertyName.Equals("backup"))
                return;

            string jobId = request.Path.LastKeyByType(forestJobType);
            if (string.IsNullOrEmpty(jobId))
            {
                forestRecoveryDCSettings settings = await GetSettingsAsync(request.Path);
                jobId = settings?.jobId;
            }

            if (!string.IsNullOrEmpty(jobId))
            {
                await UpdatePlanStateAsync(jobId);
            }
        }

        /// <summary>
        /// Returns null when the path has no jobSettings key, so callers get no job id and skip the
        /// reset.
        /// </summary>
        private async Task<forestRecoveryDCSettings> GetSettingsAsync(IRequestPath requestPath)
        {
            string settingsId = requestPath.LastKeyByType(jobSettingsType);
            if (string.IsNullOrEmpty(settingsId))
                return null;

            return await domainControllerService.GetForestSettingsAsync(settingsId);
        }

        /// <summary>
        /// Resets a forest recovery plan to an unverified state: the plan first, then each
        /// controller in turn, with lastVerificationStatus set to none.
        /// </summary>
        private async Task UpdatePlanStateAsync(string jobId)
        {
            try
            {
                string jobPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.activeDirectoryRecoveryJob");
                activeDirectoryRecoveryJob plan = await requestService.TryGetAsync<activeDirectoryRecoveryJob>(jobPath, new[] { nameof(activeDirectoryRecoveryJob.objectName), nameof(activeDirectoryRecoveryJob.objectPath) });
                // Missing jobs and recovery jobs of any other type are left alone.
                if (plan is null || !plan.IsObjectType("cyverex.graph.forestRecoveryJob"))
                {
                    return;
                }

                GraphObject updateValues = new GraphObject();
                updateValues.Set(nameof(activeDirectoryRecoveryJob.lastVerificationStatus), executionResult.none);
                await requestService.UpdateAsync(plan.objectPath, updateValues, true);

                // Only objectPath is read for each controller, because it is all the update loop
                // needs.
                List<forestRecoveryDCSettings> controllers = await requestService.SearchAllAsync<forestRecoveryDCSettings>(GraphPath.Build(plan.objectPath, "controllers"), new[] { nameof(forestRecoveryDCSettings.objectPath) });
                foreach (forestRecoveryDCSettings controller in controllers)
                {
                    GraphObject updateControllerValues = new GraphObject();
                    updateControllerValues.Set(nameof(activeDirectoryRecoveryJob.lastVerificationStatus), executionResult.none);
                    await requestService.UpdateAsync(controller.objectPath, updateControllerValues, true);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Forest recovery plan status update failed. Id: " + jobId, ex);
            }
        }

        /// <summary>
        /// For settings under a standby plan, removes the Required annotation from targetHostName
        /// and the form-position annotation from the target host user name, password and agent
        /// deployment setting. Each target is keyed as "fullTypeName/propertyName".
        /// </summary>
        private void OverrideStandbyPropertyAnnotations(IRequestPath settingsPath, IEnumerable<effectiveAnnotation> annotations)
        {
            string typeName = settingsPath.EntityType.FullTypeName();
            annotations.RemoveTargetAnnotation(typeName + "/targetHostName", ShortTerms.Required);
            annotations.RemoveTargetAnnotation(typeName + "/targetHostUserName", ShortTerms.PropertiesFormPosition);
            annotations.RemoveTargetAnnotation(typeName + "/targetHostUserPassword", ShortTerms.PropertiesFormPosition);
            annotations.RemoveTargetAnnotation(typeName + "/agentDeploymentSetting", ShortTerms.PropertiesFormPosition);
        }

        /// <summary>
        /// Gets the backup linked to the settings being updated, then checks the new passphrase
        /// against it with the backup validator.
        /// </summary>
        private async Task ValidateBackupPassword(UpdateEntityRequest updateRequest)
        {
            backupSet backup = await domainControllerService.GetSettingsBackupAsync(updateRequest.Path.ToString(true));
            // != true covers both a missing backup (null) and an unencrypted one, so setting a
            // passphrase is rejected in either case.
            if (backup?.isEncrypted != true)
            {
                throw new BadRequestException(string.Format(Errors.Forest_BackupPasswordMustBeEmptyForUnencryptedBackup));
            }

            string passphrase = updateRequest.Item.Get<string>(nameof(restoreFromBackupFRDCSettings.passphrase));
            if (!backupValidator.ValidateBackupPassword(backup, passphrase))
            {
                throw new BadRequestException(Errors.Forest_WrongBackupPassword);
            }
        }
    }
}
