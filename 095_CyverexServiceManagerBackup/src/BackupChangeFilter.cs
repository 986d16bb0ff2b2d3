/*
 * Decides, for comparisons of one object type, which property changes count toward a backup and
 * which property names are skipped. The constructor merges the caller's ignored names with the
 * annotation exclusions and keeps an optional whitelist. Both affect only IsIgnoredProperty, and
 * only for the exact type resolved at construction. CheckChange instead judges each change by
 * annotations on the type it is handed, in a fixed order where the first matching rule wins. A
 * static set of default exclusions, and any name containing '@', are skipped for every type.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    internal class BackupChangeFilter : IComparatorFilter
    {
        private readonly ISet<string> ignoredProps;
        private readonly ISet<string> selectProps;
        private readonly bool useUndeleteAnnotations;
        private readonly IAnnotationLookup annotationLookup;
        private readonly ISchema schema;
        private readonly IEdmStructuredType type;
        private readonly ILog logger;

        private static readonly HashSet<string> defaultIgnoredProps = GetDefaultExclusions();

        internal BackupChangeFilter(ILog logger, IAnnotationLookup annotationLookup, ISchema schema, 
            string objectType, IEnumerable<string> ignoredProps, IEnumerable<string> selectProps, bool useUndeleteAnnotations)
        {
            this.annotationLookup = annotationLookup;
            this.useUndeleteAnnotations = useUndeleteAnnotations;
            this.schema = schema;
            this.logger = logger;

            this.type = schema.GetStructuredType(objectType);

            // Caller names go into a case-insensitive set, so later lookups ignore case. A null or
            // empty sequence leaves the set null, which IsIgnoredProperty reads as no exclusions.
            if (ignoredProps != null && ignoredProps.Any())
            {
                this.ignoredProps = new HashSet<string>(ignoredProps, StringComparer.OrdinalIgnoreCase);
            }

            var excl = annotationLookup.GetExcludedFromLastState(type);

            if (excl != null && excl.Any())
            {
                // With no caller names, the set returned by the lookup is used as it is rather
                // than copied, so that set's own comparer decides case handling.
                if (this.ignoredProps == null)
                {
                    this.ignoredProps = excl;
                }
                else
                {
                    this.ignoredProps.UnionWith(excl);
                }
            }

            // A null or empty selection means no whitelist. Otherwise only the listed names
            // survive for the configured type.
            if (selectProps != null && selectProps.Any())
            {
                this.selectProps = new HashSet<string>(selectProps, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Rules run in order and the first hit decides. For example, a property with undelete
        /// enabled is accepted even when its history is disabled, because that test comes first.
        /// That rule applies only when useUndeleteAnnotations is on.
        /// </summary>
        public ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem)
        {
            // new object, history save for undertermined property -> treat as computed and do not save
            if (change.OldValues == null && annotationLookup.IsComputed(objectType, change.Property))
            {
                return ChangeFilterResult.IgnoredSilent;
            }

            // new object, history save for undertermined property -> treat as info-only and save without history
            if (change.OldValues == null &&
                annotationLookup.IsChangeFromNullHistoryDisabled(objectType, change.Property))
            {
                return ChangeFilterResult.Ignored;
            }

            //setting undelete option = save whole documents, including deleted items, mark them as undelete and only save new ones
            if (this.useUndeleteAnnotations && annotationLookup.IsUndeleteEnabled(objectType, change.Property))
            {
                return ChangeFilterResult.Accepted;
            }

            //check if history saving is disabled
            if (annotationLookup.IsHistoryDisabled(objectType, change.Property))
            {
                return ChangeFilterResult.Ignored;
            }

            // Properties the schema does not know are kept only when the type allows dynamic
            // tracking.
            if (this.schema.GetProperty(objectType, change.Property) == null && !annotationLookup.IsDynamicTrackingEnabled(objectType))
            {
                return ChangeFilterResult.Ignored;
            }

            return ChangeFilterResult.Accepted;
        }

        public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName)
        {
            bool ignored = false;

            // This is a reference comparison. Nested or other types skip the caller list and the
            // whitelist, and face only the default and '@' rules.
            if (objectType == this.type)
            {
                if (this.ignoredProps != null)
                {
                    ignored = this.ignoredProps.Contains(propertyName);
                }

                // Example: with the selection {name}, property id of the configured type is
                // ignored even though no exclusion names it.
                if (!ignored && this.selectProps != null)
                {
                    ignored = !this.selectProps.Contains(propertyName);
                }
            }

            if (!ignored)
            {
                ignored = defaultIgnoredProps.Contains(propertyName);
            }

            if (!ignored)
            {
                // Any name containing '@' is skipped, whatever its type.
                ignored = propertyName.Contains("@");
            }

            return ignored;
        }

        public static HashSet<string> GetDefaultExclusions()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "builtIn",
                "snapshotDateTime",
                "persistentId",
                "@odata.type",
                "attributeMetadata",
                "linkAttributeMetadata"
            };
        }
    }
}
