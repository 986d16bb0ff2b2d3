/*
 * Writes each eligible history record once to the change event log as JSON and marks it with a
 * flag so it is not written again. PreCreateAsync and PreModifyAsync filter requests by entity
 * type, by whether the event log or its change settings are disabled, and by readiness. They then
 * pass the record to HandleRecordAsync, which builds the exported object and adds the managed
 * system name and originating source name. Where the user principal name or distinguished name is
 * missing, it fills them from the last known object state before serializing. Failures are logged
 * and swallowed, so the request itself goes on.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Audit.Policies
{
    internal sealed class ExportChangeRecordPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType historyRecordType;
        private readonly IManagementSystems managementSystems;
        private readonly IChangeEventLog changeEventLog;
        private readonly IRequestService _requestService;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IEventLogService eventLogService;
        private readonly ILastStateReader lastStateReader;

        public ExportChangeRecordPolicy(IEventLogService eventLogService, IChangeEventLog changeEventLog,
                                        IManagementSystems managementSystems, IRequestService requestService,
                                        IJsonSerializer jsonSerializer, ILastStateReader lastStateReader,
                                        ILog logger, ISchema schema)
            : base(logger, PolicyType.System, BuiltinPolicyId.HistoryRecordAudit)
        {
            // The entity type is resolved once here, and requests are matched against it by
            // reference in the pre-hooks.
            historyRecordType = (Microsoft.OData.Edm.IEdmEntityType)schema.GetEntityType("cyverex.graph.historyRecord");
            this.managementSystems = managementSystems;
            _requestService = requestService;
            this.changeEventLog = changeEventLog;
            this.jsonSerializer = jsonSerializer;
            this.eventLogService = eventLogService;
            this.lastStateReader = lastStateReader;
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            // On create, the incoming item already holds the full record, so readiness can be
            // checked before any lookup.
            if (request.EntityType != historyRecordType || 
                IsDisabledEventLogService || !IsReady(request.Item))
            {
                return;
            }

            await HandleRecordAsync(request.Path.ToString(true), request.Item, true);
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // On modify, readiness is not checked here because a partial update may not carry
            // flags or discoveryStatus; HandleRecordAsync checks it after merging.
            if (request.EntityType != historyRecordType || IsDisabledEventLogService)
            {
                return;
            }

            // Only UpdateEntityRequest carries an item to export, so other modify requests are
            // ignored.
            if (request is UpdateEntityRequest updateRequest)
            {
                await HandleRecordAsync(updateRequest.Path.ToString(true), updateRequest.Item, false);
            }
        }

        private async Task<GraphObject> TryGetAsync(string objectPath, params string[] attributes)
        {
            return await _requestService.TryGetAsync<GraphObject>(objectPath, attributes);
        }

        private async Task HandleRecordAsync(string objectPath, GraphObject record, bool isCreate)
        {
            try
            {
                // For an update, the stored object is fetched and the request's changes are merged
                // into it, so the export reflects the record's state after the update.
                var export = isCreate ? record : await TryGetAsync(objectPath);
                if (export == null)
                {
                    logger.Warn("Object " + objectPath + " not found. Cannot write historyRecord to Event log");
                    return;
                }

                // On create, export and record are the same object, so merging would be redundant.
                if (!ReferenceEquals(export, record))
                {
                    export.Merge(record);
                }

                if (!IsReady(export))
                {
                    return;
                }

                var managedSystemId = export.Get<string?>("managedSystemId");
                var managedSystem = export.Get<GraphObject?>("managedSystem");
                // An embedded managedSystem takes precedence, and a lookup by id happens only when
                // it is absent.
                if (managedSystem == null)
                {
                    managedSystem = await managementSystems.GetSystemByIdAsync(managedSystemId);
                }

                // If no system was found, the name is set to null rather than left unchanged.
                export.Set("managedSystemName", managedSystem?.GetName());

                var originatingSystemId = export.Get<string?>("originatingSystemId");
                var originPrider = await managementSystems.TryGetSourceSystemAsync(managedSystemId, originatingSystemId);
                export.Set("originatingSourceName", originPrider?.GetName());

                await UpdatePropValues(export, "userPrincipalName", "distinguishedName");

                changeEventLog.WriteEvent(severity.informational, 
                                          EventLogId.ChangeRecordAudit, 
                                          jsonSerializer.Serialize(export, true));

                // The merged flags are read so that other bits survive, but the result goes onto
                // the request item, which is what gets saved. For example, flags 0 become just
                // changeEventLogWritten, and IsReady then rejects the record on later passes.
                var flags = export.Get("flags", 0);
                record.Set("flags", flags | (int)HistoryRecordFlags.changeEventLogWritten);
            }
            catch (Exception e)
            {
                // Catching here keeps a logging failure from failing the create or update; the
                // flag stays unset, so a later modify can retry.
                logger.Error("Failed to write historyRecord to Event logs.", e);
            }
        }

        private async Task UpdatePropValues(GraphObject item, params string[] props)
        {
            // Last state is read only when at least one property is missing. In that case, every
            // property with a non-null last-state value is overwritten, including ones that were
            // already set.
            if (props.Any(a => !item.IsValueSet(a)))
            {
                var originalObjectPath = item.Get<string?>("originalObjectPath");
                if (originalObjectPath != null)
                {
                    var lastState = await lastStateReader.TryReadByOriginalPathAsync(originalObjectPath, props);
                    if (lastState != null)
                    {
                        //Update
                        foreach (var prop in props)
                        {
                            var value = lastState.Get(prop);
                            if (value != null)
                            {
                                item.Set(prop, value);
                            }
                        }
                    }
                }
            }
        }

        private bool IsDisabledEventLogService
        {
            get
            {
                if (eventLogService.Settings.disabled)
                {
                    return true;
                }

                // Missing change settings count as disabled, so events are written only when both
                // levels are explicitly enabled.
                return ((componentEventLogSettings)eventLogService.Settings.changeSettings)?.disabled ?? true;
            }
        }

        private bool IsReady(GraphObject record)
        {
            var status = record.Get<int>("discoveryStatus");
            // A record is ready only if the written flag is clear and discovery is not pending.
            // For example, flags 0 with a non-pending status is ready.
            return (record.Get<int>("flags") & (int)HistoryRecordFlags.changeEventLogWritten) == 0 && status !=
                   (int)discoveryStatus.pending;
        }
    }
}
