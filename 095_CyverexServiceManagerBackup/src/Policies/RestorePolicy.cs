/*
 * Scenario policy for history records. It adds categorizer categories when records are created or
 * updated. It works out whether a record's nestedType is read-only in its managed system and, if
 * so, marks the record with a "restore" category of "Disabled" and hides the restore toolbar
 * action. It also turns "restore" and "rollback" actions into a restore job that it creates and
 * starts. Get and search requests first widen the selection so that PostGetAsync can read
 * managedSystemId and nestedType. Accessibility answers are cached per system and type, and
 * OnUpdate and OnDelete drop a system's cache entry.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
    public sealed class RestorePolicy : Policy.Contracts.Policy, IManagementSystemCache
    {
        private readonly IEdmEntityType           historyRecordType;
        private readonly IRequestService          requestService;
        private readonly ISchema                  schema;
        private readonly IRecordCategorizer       recordCategorizer;
        private readonly IAccessibilityChecker    accessibilityChecker;
        private readonly IJobServices             jobServices;
        /// <summary>
        /// Maps each managed-system GUID to a case-insensitive map from type name to "writable".
        /// Entries are filled lazily by IsReadonlyType and removed only per whole system.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, bool>> typeAccessibility;

        /// <summary>
        /// The category written on read-only records. Its name "restore" and value "Disabled" are
        /// what OverrideAnnotations checks.
        /// </summary>
        private readonly objectCategory disabledRestoreCategory = new() { name = "restore", value = "Disabled" };

        public RestorePolicy(
            ILog                                   logger,
            ISchema                                schema,
            IRecordCategorizer                     recordCategorizer,
            IRequestService                        requestService,
            IJobServices                           jobServices,
            IAccessibilityChecker                  accessibilityChecker)
            : base(logger, PolicyType.Scenario, BuiltinPolicyId.Restore)
        {
            this.requestService        = requestService;
            this.schema                = schema;
            this.recordCategorizer     = recordCategorizer;
            this.accessibilityChecker  = accessibilityChecker;
            this.jobServices           = jobServices;
            this.historyRecordType     = schema.GetEntityType("cyverex.graph.historyRecord");

            this.typeAccessibility = new ConcurrentDictionary<Guid, ConcurrentDictionary<string, bool>>();
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            // Categories are added to the item before it is stored. SetCreationCategoriesAsync
            // swallows its own errors, so creation goes on even if categorizing fails.
            if (request.EntityType == this.historyRecordType)
                await this.SetCreationCategoriesAsync(request.Item);
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            // This runs only when the caller narrowed the selection, and it adds the two fields
            // that PostGetAsync needs to decide read-only status.
            if (request.IsExternal &&
                request.EntityType    == historyRecordType &&
                request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("managedSystemId");
                request.Attributes.AddSelected("nestedType");
            }

            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            if (request.IsExternal &&
                request.EntityType == historyRecordType &&
                request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("managedSystemId");
                request.Attributes.AddSelected("nestedType");
            }

            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.IsExternal && request.EntityType == this.historyRecordType)
            {
                var resultObject = request.GetResponse().Item;

                var type  = resultObject.Get<string>("nestedType", null);
                var smsId = resultObject.Get<string>("managedSystemId", null);

                // The record is treated as read-only only when both fields are present and the
                // cached check says so; a missing field leaves the record unmarked.
                var isReadonly = !string.IsNullOrEmpty(type) &&
                                 !string.IsNullOrEmpty(smsId) &&
                                 this.IsReadonlyType(smsId, type);

                if (isReadonly)
                    resultObject.SetCategory(this.disabledRestoreCategory);
            }

            return Task.CompletedTask;
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only full-entity updates carry an Item to categorize; other modify requests pass
            // through.
            if (request.EntityType == this.historyRecordType &&
                request is UpdateEntityRequest updateRequest)
            {
                await this.SetUpdateCategoriesAsync(request.Path, updateRequest.Item);
            }
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // The request path ends in the action segment, so RemoveLastSegment below yields the
            // history record itself. Multi-target paths are skipped because they name no single
            // record.
            if (request.EntityType == this.historyRecordType &&
                request.Action     == "effectiveActionAnnotations" &&
               !request.Path.IsMultiTarget)
            {
                try
                {
                    var historyRecord = await this.requestService.TryGetAsync(
                        request.Path.RemoveLastSegment().ToString(true),
                        new[]
                        {
                            "categories",
                            "nestedType",
                            "managedSystemId",
                        });


                    // An existing restore category, whether set by the categorizer or earlier, is
                    // kept as is. The accessibility check runs only when no such category exists.
                    var isCategorySet = historyRecord.IsCategorySet(disabledRestoreCategory.name);

                    if (!isCategorySet)
                    {
                        var type  = historyRecord.Get<string>("nestedType", null);
                        var smsId = historyRecord.Get<string>("managedSystemId", null);

                        var isReadonly = !string.IsNullOrEmpty(type) &&
                                         !string.IsNullOrEmpty(smsId) &&
                                         this.IsReadonlyType(smsId, type);

                        if (isReadonly)
                            historyRecord.SetCategory(this.disabledRestoreCategory);
                    }

                    this.OverrideAnnotations(request, historyRecord);
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, so the annotation response is returned
                    // unchanged.
                    this.logger.Warn($"Failed to override Restore action order annotaion: {e.Message}");
                }
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // Both names match case-insensitively, so "Restore" and "RESTORE" are handled the
            // same.
            var doRestore = request.Action.Equals("restore", StringComparison.OrdinalIgnoreCase);
            var rollback  = request.Action.Equals("rollback", StringComparison.OrdinalIgnoreCase);

            if (doRestore || rollback)
            {
                var forceRunAzureSync  = request.GetParameter("forceRunAzureSync", false);
                var restoreDeletedChildren = request.GetParameter("restoreDeletedChildren", false);
                
                // The handler is claimed before any lookup, so the action is marked as handled by
                // this policy even if the job start later throws.
                request.SetHandlerId(this.Id);

                // Removing the action segment gives the object the action was invoked on. That
                // object is what the job restores.
                var parentObject = await requestService.GetAsync(request.Path.RemoveLastSegment().ToString(true));
                DateTimeOffset? rollbackDate = null;

                // Only a rollback on a history record gets a point in time, taken from its
                // snapshotDateTime. Every other case passes null, which makes a plain restore.
                if (rollback && request.EntityType == this.historyRecordType)
                {
                    rollbackDate = parentObject.Get<DateTimeOffset>("snapshotDateTime");
                }
                var job = await StartRestoreJobAsync(
                    entity:                parentObject,
                    rollBackDate:          rollbackDate?.DateTime,
                    runSync:               forceRunAzureSync,
                    restoreDeletedChildren: restoreDeletedChildren);
                
                // The caller receives the job object returned by CreateJobAsync, not the result of
                // running it.
                request.SetResult(job);
            }
        }

        public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
        {
            this.ClearTypeCache(args.SystemId);
        }

        public void OnDelete(object sender, ManagedSystemUpdateArgs args)
        {
            this.ClearTypeCache(args.SystemId);
        }

        /// <summary>
        /// Ids that are empty or not GUIDs are ignored. Removing the whole inner map forces every
        /// type of that system to be checked again on next use.
        /// </summary>
        private void ClearTypeCache(string systemId)
        {
            if (!string.IsNullOrEmpty(systemId) &&
                Guid.TryParse(systemId, out var systemGuid))
            {
                this.typeAccessibility.TryRemove(systemGuid, out _);
            }
        }

        private bool IsReadonlyType(string systemId, string typeName)
        {
            // An unparsable system id counts as not read-only and is never cached.
            if (string.IsNullOrEmpty(systemId) ||
                !Guid.TryParse(systemId, out var systemGuid))
            {
                return false;
            }

            // GetOrAdd may run the factory more than once for a key under contention, but only one
            // result is kept. The stored value means "writable", hence the leading negation. For
            // example, Accessible=true and Readonly=false stores true and returns false.
            // Accessible=false stores false and returns true.
            return !this.typeAccessibility.GetOrAdd(systemGuid, _ => new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase))
                                          .GetOrAdd(typeName, (_) =>
                                          {
                                              try
                                              {
                                                  // The GetOrAdd factory is synchronous, so the async
                                                  // check is run to completion here.
                                                  var check = AsyncHelper.Run(() => this.accessibilityChecker.CheckAsync(typeName, systemId));
                                                  
                                                  return check.Accessible && !check.Readonly;
                                              }
                                              catch
                                              {
                                                  // A failed check stores "writable", so the type is
                                                  // not marked read-only until the cache entry for its
                                                  // system is cleared.
                                                  return true;
                                              }
                                          });
        }

        private async Task SetUpdateCategoriesAsync(IRequestPath path, GraphObject update)
        {
            try
            {
                var categories = await this.recordCategorizer.GetUpdateCategoriesAsync(path, update);
                // A null or empty category set leaves the update untouched and logs nothing.
                if (categories?.Any() != true)
                {
                    return;
                }

                this.logger.Info("Setting updated record categories. Record: " + path.LastKey);
                update.AddCategories(categories);
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to set restore catergory. Record: " + path.LastKey, e);
            }
        }

        private async Task SetCreationCategoriesAsync(GraphObject record)
        {
            try
            {
                // Errors from the categorizer are logged as warnings and never reach
                // PreCreateAsync.
                var categories = await this.recordCategorizer.GetCreationCategoriesAsync(record);
                if (categories?.Any() != true)
                {
                    return;
                }
                
                this.logger.Info($"Setting created record catergories. Record: {record}");
                record.AddCategories(categories);
            }
            catch (Exception e)
            {
                this.logger.Warn($"Failed to set restore catergory. Record: {record}", e);
            }
        }

        private void OverrideAnnotations(ActionRequest request, GraphObject record)
        {
            // TryGetAsync may yield no record, and then annotations stay as they are.
            if(record is null)
                return;

            if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
                return;

            var annotation = annotations.GetOperationAnnotation("cyverex.graph.restore");
            if (annotation is null)
                return;

            var state = record.GetCategoryValue<string>("restore");
            // The value comparison ignores case, so a category value of "disabled" also hides the
            // action.
            if (state?.Equals("Disabled", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Removing the toolbar position term keeps the restore operation annotated but
                // takes it off the action toolbar.
                annotation.Remove(Cyverex.ServiceManager.Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition);
            }
        }

        private async Task<GraphObject> StartRestoreJobAsync(GraphObject entity,
                                                             DateTime?   rollBackDate,
                                                             bool        runSync,
                                                             bool        restoreDeletedChildren)
        {
            try
            {
                // The object name is preferred, with GetName used as the fallback for the
                // formatted job name.
                var jobName = string.Format(Messages.Restore_JobName,
                                            entity.GetObjectName() ?? entity.GetName());

                // The job has a fixed template id and exactly one enabled restore action targeting
                // this entity's path. A null rollbackTime passes through from a plain restore.
                rollbackJob job = new()
                {
                    templateId = "45E95035-3148-4517-8229-0AD587359950",
                    configured = true,
                    name       = jobName,
                    actions    = new restoreActionConfig[]
                                 {
                                     new()
                                     {
                                         name                = jobName,
                                         rollbackTime        = rollBackDate,
                                         items               = new[] { entity.GetObjectPath() },
                                         runAzureSync        = runSync,
                                         restoreDeletedChildren = restoreDeletedChildren,
                                         disabled            = false,
                                     },
                                 }
                };

                this.logger.Info("Creating a restore job: " + job.GetName());
                // The job is reassigned to the returned instance, since its id, needed to build
                // the run path below, comes from that object.
                job = await this.jobServices.CreateJobAsync(job, true);
                this.logger.Info("Starting the restore job " + job.GetName() + " Id: " + job.GetId());
                
                // Running goes through the jobs/{id}/cyverex.graph.run action, and its response is
                // discarded.
                _ = await this.requestService.ExecuteActionAsync(
                    GraphPath.Build(
                        GraphPath.Jobs,
                        job.GetId(),
                        "cyverex.graph.run"),
                    null,
                    ExecutionFlow.Default);

                return job;
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to create a restore job.", e);
                // The failure is rethrown after logging, so PreExecuteAsync and the action request
                // fail with it.
                throw;
            }
        }
    }
}
