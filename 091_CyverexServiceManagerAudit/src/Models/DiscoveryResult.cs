/*
 * Tracks the outcome of one discovery pass over a managed system's records. Each record is matched
 * to an audit event, marked expired, or kept as unmatched and registered in the correlation cache.
 * Matched and expired records become RecordInitiator entries that share Initiator objects keyed by
 * id and name. Unmatched records that have a correlation id go into a separate empty list. The
 * exclusion methods act only when the operation is Correlation and return false otherwise.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class DiscoveryResult
    {
        private readonly IAuditCorrelationCache auditCorrelationCache;
        /// <summary>
        /// Property names taken from the auditLogEvent annotation; when null or empty, no extra
        /// details are collected.
        /// </summary>
        private readonly HashSet<string> auxRecordParams;
        /// <summary>
        /// Creation time in UTC as text, passed to the cache as the run identifier for the
        /// excluded-event and counted-exclusion calls.
        /// </summary>
        private readonly string runId = DateTime.UtcNow.ToString();
        private readonly List<RecordInitiator> recordInitiators = new List<RecordInitiator>();
        /// <summary>
        /// Unmatched records; these entries carry only the record id and correlation id.
        /// </summary>
        private readonly List<RecordInitiator> emptyInitiators = new List<RecordInitiator>();
        /// <summary>
        /// Initiators shared across records by an "id_name" key, so records with the same initiator
        /// reuse one instance.
        /// </summary>
        private readonly Dictionary<string, Initiator> initiators = new Dictionary<string, Initiator>();

        internal DiscoveryResult(GraphObject managedSystem, IAuditCorrelationCache auditCorrelationCache, IAnnotationLookup annotationLookup, int expectedCount, TimeSpan expirationPeriod, DiscoveryOperation operation)
        {
            ExpirationPeriod = expirationPeriod;
            Operation = operation;
            ManagedSystem = managedSystem;
            SystemName = ManagedSystem?.GetObjectName() ?? ManagedSystem.GetName();
            SystemType = ManagedSystem?.GetObjectType();
            SystemId = ManagedSystem?.GetIdAsGuidString();
            auxRecordParams = annotationLookup.GetAuxHistoryProperties("cyverex.graph.auditLogEvent")?.ToHashSet();
            this.auditCorrelationCache = auditCorrelationCache;
        }

        internal TimeSpan ExpirationPeriod { get; set; }
        internal DiscoveryOperation Operation { get; }
        internal GraphObject ManagedSystem { get; }
        internal string SystemName { get; }
        internal string SystemId { get; }
        internal string SystemType { get; }
        internal bool Search { get; }
        internal int UpdatedCount { get; set; }
        internal int MatchedCount { get; set; }       
        internal int ExpiredCount { get; set; }

        internal IEnumerable<RecordInitiator> RecordInitiators
        {
            get
            {
                return recordInitiators;
            }
        }

        internal IEnumerable<RecordInitiator> EmptyInitiators
        {
            get
            {
                return emptyInitiators;
            }
        }

        /// <summary>
        /// The entry has no event, matcher or completion time, and its initiator is the shared one
        /// with empty id and name, stored under the key "_".
        /// </summary>
        private RecordInitiator SetExpiredInitiator(GraphObject record)
        {
            ExpiredCount++;
            return AllocateRecordAuditProps(record, default, default);
        }

        /// <summary>
        /// Only records that have a correlation id are kept; the entry has no matcher, event or
        /// initiator.
        /// </summary>
        internal void SetEmptyInitiator(GraphObject record)
        {
            string correlationId = record.Get<string>("correlationId");
            if (correlationId is not null)
            {
                RecordInitiator record2 = new(default, record.GetId(), correlationId, default, default, default);
                emptyInitiators.Add(record2);
            }
        }

        /// <summary>
        /// Each call adds an entry and counts one match, so two calls for the same record add two
        /// entries.
        /// </summary>
        internal void SetMatchedLog(GraphObject record, GraphObject log, string matcher)
        {
            AllocateRecordAuditProps(record, log, matcher);
            MatchedCount++;
        }

        /// <summary>
        /// A record is expired only when it is older than ExpirationPeriod and no other record with
        /// the same correlation id already has an entry. Otherwise it goes to the empty list and is
        /// registered as unmatched in the cache. Example: with a two-day period, a record created
        /// three days ago with no related match is expired.
        /// </summary>
        internal async Task MarkUnmatchedRecordAsync(GraphObject record)
        {
            DateTime createdDateTime = record.Get<DateTime>("createdDateTime");
            if (DateTime.UtcNow - createdDateTime > ExpirationPeriod && !HasRelatedMatch(record))
            {
                SetExpiredInitiator(record);
            }
            else
            {
                SetEmptyInitiator(record);
                await auditCorrelationCache.SetUnmatchedRecordAsync(record.GetId());
            }
        }

        internal async Task RemoveUnmatchedRecordAsync(GraphObject record)
        {
            await auditCorrelationCache.RemoveUnmatchedRecordAsync(record.GetId());
        }

        internal Task<RecordMatchInfo> GetUnmatchedRecordAsync(GraphObject record)
        {
            return auditCorrelationCache.GetUnmatchedRecordAsync(record.GetId());
        }

        internal Task<bool> CheckEventAssignedAsync(GraphObject logEvent)
        {
            return auditCorrelationCache.CheckEventAssignedAsync(logEvent);
        }

        /// <summary>
        /// Only this pass's matched and expired entries are searched, not the empty list. A record
        /// without a correlation id also matches other entries whose correlation id is null.
        /// </summary>
        internal bool HasRelatedMatch(GraphObject record)
        {
            string correlationId = record.Get<string>("correlationId");
            string recordId = record.GetId();
            return recordInitiators.Any(a => a.CorrelationId == correlationId && recordId != a.RecordId);
        }

        /// <summary>
        /// With no audit event, the id and name are empty, and the event id and completion time are
        /// null. Key example: id "42" and name "Ops" give "42_Ops".
        /// </summary>
        private RecordInitiator AllocateRecordAuditProps(GraphObject record, GraphObject auditEvent, string matcher)
        {
            var initiatorId = auditEvent?.Get("initiatorId", string.Empty) ?? string.Empty;
            var initiatorName = auditEvent?.Get("initiatorName", string.Empty) ?? string.Empty;
            var eventId = auditEvent?.GetId() ?? null;
            DateTime? completedAt = auditEvent?.Get<DateTime>("activityDateTime");
            var initiatorKey = string.Join("_", initiatorId, initiatorName);
            if (!initiators.TryGetValue(initiatorKey, out Initiator initiator))
            {
                initiator = new Initiator { Id = initiatorId, Name = initiatorName };
                initiators[initiatorKey] = initiator;
            }

            RecordInitiator recordInitiator = new(matcher, record.GetId(), record.Get<string>("correlationId"), eventId, completedAt, initiator);
            recordInitiator.AdditionalDetails = CollectAuxProps(auditEvent);
            recordInitiators.Add(recordInitiator);
            return recordInitiator;
        }

        /// <summary>
        /// This pass's own entries for the same event and matcher are checked first; the cache,
        /// which also receives runId, is consulted only if none is found.
        /// </summary>
        internal async Task<bool> IsExcludedEventAsync(GraphObject logEvent, string matcher)
        {
            if (Operation != DiscoveryOperation.Correlation)
            {
                return false;
            }
            string eventId = logEvent.GetId();
            var isExcluded = recordInitiators.Any(a => a.EventId == eventId && matcher == a.Matcher);
            if (!isExcluded)
            {
                isExcluded = await auditCorrelationCache.CheckExcludedEventAsync(logEvent, runId, matcher);
            }
            return isExcluded;
        }

        internal async Task<bool> SetTimedExculsionAsync(GraphObject logEvent, TimeSpan timeout, string matcher)
        {
            if (Operation != DiscoveryOperation.Correlation)
            {
                return false;
            }
            return await auditCorrelationCache.SetTimedExculsionAsync(logEvent, timeout, matcher);
        }

        /// <summary>
        /// Uses the same Correlation gate as the timed variant, and also passes runId and the
        /// attempt limit to the cache.
        /// </summary>
        internal async Task<bool> SetCountedExculsionAsync(GraphObject logEvent, int maxAttempts, string matcher)
        {
            if (Operation != DiscoveryOperation.Correlation)
            {
                return false;
            }
            return await auditCorrelationCache.SetCountedExculsionAsync(logEvent, runId, maxAttempts, matcher);
        }

        /// <summary>
        /// For each configured name, the value is taken first from the event's additionalDetails by
        /// case-insensitive name, then from the event's own member of that name. Returns null when
        /// there is no event, no configured names, or no non-empty value.
        /// </summary>
        private keyValuePair[] CollectAuxProps(GraphObject auditEvent)
        {
            if (auditEvent is not null && auxRecordParams?.Any() == true)
            {
                List<keyValuePair> kvps = new();
                var additionalDetails = auditEvent?.GetAsGraphCollection<keyValuePair>("additionalDetails");
                foreach (string auxProp in auxRecordParams)
                {
                    string value = additionalDetails?.FirstOrDefault(a => a.name?.Equals(auxProp, StringComparison.OrdinalIgnoreCase) ?? false)?.value;
                    if (value is null)
                    {
                        object rawValue = auditEvent.Get(auxProp);
                        //is a collection -> csv
                        if (rawValue is System.Collections.IList list)
                        {
                            // Example: a list holding "a" and "b" becomes "a; b"; null items are
                            // skipped by OfType.
                            value = string.Join("; ", list.OfType<object>().Select(a => a.ToString()));
                        }
                        else
                        {
                            value = rawValue?.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(value))
                    {
                        kvps.Add(new keyValuePair
                        {
                            name = auxProp,
                            value = value
                        });
                    }
                }
                if (!kvps.Any())
                {
                    return null;
                }
                return kvps.ToArray();
            }
            return null;
        }
    }
}
