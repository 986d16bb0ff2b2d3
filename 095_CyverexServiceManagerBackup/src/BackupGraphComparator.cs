/*
 * Wraps a general graph comparator so that comparisons run through a BackupChangeFilter built per
 * call for the given object type. Compare, CheckPresence and FindFirstByValue pass filters without
 * caller-given ignored or selected names, and only Compare can turn on undelete annotations.
 * CheckChanges compares a last-state write result's previous and new entity and treats the changes
 * it already carries as ignored. It then logs details at debug level and hands the report back to
 * the write result. FindByKey and HasKeys forward straight to the general comparator without a
 * filter.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    public class BackupGraphComparator : IBackupGraphComparatorInternal, IBackupGraphComparator
    {
        private readonly ILog logger;

        private readonly ISchema schema;

        private readonly IAnnotationLookup annotationLookup;

        private readonly IGraphComparator commonComparator;

        public BackupGraphComparator(ILog logger, ISchema schema, IGraphComparator commonComparator, IAnnotationLookup annotationLookup)
        {
            this.logger = logger;
            this.schema = schema;
            this.annotationLookup = annotationLookup;

            this.commonComparator = commonComparator;
        }

        /// <summary>
        /// A new filter is built on each call because a filter is tied to one object type. The
        /// objectType goes to both the filter and the comparator as given.
        /// </summary>
        public GraphCompareReport Compare(GraphObject stored, GraphObject incoming, bool incremental, string objectType = null, bool useUndeleteAnnotations = false)
        {
            var filter = new BackupChangeFilter(this.logger, this.annotationLookup, this.schema, objectType, null, null, useUndeleteAnnotations);

            return this.commonComparator.CompareObjects(stored, incoming, incremental, objectType, filter);
        }

        /// <summary>
        /// Same as the five-argument overload, with undelete annotations off.
        /// </summary>
        public GraphCompareReport Compare(GraphObject stored, GraphObject incoming, bool incremental, string objectType = null)
        {
            return this.Compare(stored, incoming, incremental, objectType, false);
        }


        /// <summary>
        /// No property selection, so only the exclusion rules apply.
        /// </summary>
        public bool CheckChanges(LastStateWriteResult stateWriteResult, bool incremental, bool useUndeleteAnnotations = false) =>
            CheckChanges(stateWriteResult, null, incremental, useUndeleteAnnotations);

        public bool CheckChanges(LastStateWriteResult stateWriteResult, IEnumerable<string> propertySelection,
            bool incremental, bool useUndeleteAnnotations = false)
        {
            // Property names already listed in the write result's Changes become ignored names, so
            // the comparator does not report them again. When Changes is null, the filter gets no
            // caller exclusions.
            var filter = new BackupChangeFilter(this.logger, this.annotationLookup, this.schema, stateWriteResult.ObjectType,
                    stateWriteResult.Changes?.Select(a => a.Property), propertySelection, useUndeleteAnnotations);

            var report = commonComparator.CompareObjects(stateWriteResult.Previous, stateWriteResult.Entity, incremental,
                                stateWriteResult.ObjectType, filter);

            // Existing Changes count even when the comparator found nothing. For example, a report
            // without changes plus two existing entries gives true. A null Changes list yields
            // false here rather than throwing.
            var result = report.AnyChanges || (stateWriteResult.Changes?.Any() == true);

            // The value dumping below runs only when debug logging is on and there is a change to
            // report.
            if (result && this.logger.IsDebugEnabled)
            {
                if (System.Linq.Enumerable.Any(report.Ignored))
                {
                    this.logger.Debug("Ignored property changes: " + PropName.JoinValues(report.Ignored));
                }

                if (System.Linq.Enumerable.Any(report.CollectedChanges))
                {
                    foreach (var pc in report.CollectedChanges)
                    {
                        string newVal = null;
                        // Graph objects are written with Dump and other values with ToString. A
                        // null value appears as empty text in the message.
                        if (pc.NewValues is GraphObject gr)
                        {
                            newVal = gr.Dump();
                        }
                        else
                        {
                            newVal = pc.NewValues?.ToString();
                        }

                        string oldVal = null;
                        if (pc.OldValues is GraphObject graph)
                        {
                            oldVal = graph.Dump();
                        }
                        else
                        {
                            oldVal = pc.OldValues?.ToString();
                        }

                        this.logger.Debug($"Changed property {pc.Property} New value: {newVal} Old value: {oldVal}");
                    }
                }
            }

            // The report is stored on the write result even when the result is false.
            stateWriteResult.SetComparisonResult(report);

            return result;
        }

        public PresenceCheckResult CheckPresence(IEnumerable<GraphObject> collection, IEnumerable<GraphObject> addedValues,
            IEnumerable<GraphObject> removedValues, string objectType = null)
        {
            var filter = new BackupChangeFilter(this.logger, this.annotationLookup, this.schema, objectType, null, null, false);

            return this.commonComparator.CheckPresence(collection, addedValues, removedValues, objectType, filter);
        }

        public GraphObject FindFirstByValue(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null,
            bool treatDefaultsAsEmpty = true)
        {
            var filter = new BackupChangeFilter(this.logger, this.annotationLookup, this.schema, objectType, null, null, false);

            return this.commonComparator.FindFirstByValue(collection, lookupValue, objectType, filter, treatDefaultsAsEmpty);
        }

        /// <summary>
        /// Key lookup takes no filter, so the ignored-property rules play no part in it.
        /// </summary>
        public IEnumerable<GraphObject> FindByKey(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null)
        {
            return this.commonComparator.FindByKey(collection, lookupValue, objectType);
        }

        public bool HasKeys(string objectType)
        {
            return this.commonComparator.HasKeys(objectType);
        }
    }
}
