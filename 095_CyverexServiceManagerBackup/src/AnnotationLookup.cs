/*
 * Answers questions about schema annotations on entity types and their properties by asking the
 * annotation service once per type, or per type and property, and caching the answer. Each
 * question has an overload taking a type name, which is resolved through the schema, and one
 * taking the EDM type directly. A type that is missing or cannot be resolved answers false or null
 * instead of reaching the annotation service. Property-level answers sit in two-level dictionaries
 * keyed by type and then by property name; type-level answers sit in one-level dictionaries keyed
 * by type. ResetAsync empties every cache, so later questions read the annotations again.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser.Aggregation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Serves both the lookup contract and the schema cache contract. The cache side is ResetAsync,
    /// which drops every stored answer.
    /// </summary>
    public class AnnotationLookup : IAnnotationLookup, ISchemaCache
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Property-level cache for the Computed term. The inner per-property dictionary for a type
        /// is created on the first question about that type.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> computedProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();

        /// <summary>
        /// Answers for the PreserveInLinkHistory term, read by IsLinkRecordProp.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> linkRecordProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();
        /// <summary>
        /// Answers for the System term, read by IsSystem.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> systemProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();
        /// <summary>
        /// Holds the synced-from-directory property name or null. Null is stored too, so a property
        /// without the annotation is not asked about again.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> syncedProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>>();
        /// <summary>
        /// Property-level DisableChangeHistory answers, read by IsHistoryDisabled.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> historyDisabledProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();
        /// <summary>
        /// Property-level DisableRestore answers. The type-level answers for the same term are kept
        /// apart in restoreDisabledTypes.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> restoreDisabledProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();
        /// <summary>
        /// Answers for the RestoreLastValueOverDefault term, read by GetResetDefault. A null value
        /// means the property carries no such annotation.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> restoreDefaultsProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>>();
        /// <summary>
        /// Answers for the RestoreLastValueOnUndelete term, read by IsUndeleteEnabled.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> undeleteRestoreProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>>();
        /// <summary>
        /// Values are case-insensitive sets of native property names, or an empty sequence when the
        /// annotation is absent.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, IEnumerable<string>>> nativeMappedProps
            = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, IEnumerable<string>>>();

        /// <summary>
        /// Type-level caches start here: one answer per type, for terms placed on the type rather
        /// than on a property.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, bool> createHistoryDisabledTypes
            = new ConcurrentDictionary<IEdmStructuredType, bool>();
        private readonly ConcurrentDictionary<IEdmStructuredType, bool> deleteHistoryDisabledTypes
            = new ConcurrentDictionary<IEdmStructuredType, bool>();
        /// <summary>
        /// Answers for the DisableDeletionOnRestore term, read by IsRestoreDeletionDisabled.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, bool> restoreDeleteHistoryDisabled
            = new ConcurrentDictionary<IEdmStructuredType, bool>();
        private readonly ConcurrentDictionary<IEdmStructuredType, bool> restoreDisabledTypes
            = new ConcurrentDictionary<IEdmStructuredType, bool>();
        /// <summary>
        /// Answers for the ChangeTrackingSupported term, read by IsDeltaEnabled.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, bool> deltaTypes
        = new ConcurrentDictionary<IEdmStructuredType, bool>();

        /// <summary>
        /// No annotation is read here. All reads happen lazily, on the first question for a given
        /// key.
        /// </summary>
        public AnnotationLookup(ISchema schema, IAnnotationService annotationService, ILog logger)
        {
            this.logger = logger;
            this.annotationService = annotationService;
            this.schema = schema;
        }

        /// <summary>
        /// A null type answers false without touching the cache. Otherwise the Computed term is
        /// read on the first call for this type and property, and every later call is served from
        /// computedProps.
        /// </summary>
        public bool IsComputed(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            // Under contention the value factory can run more than once for the same key. It only
            // reads annotations, so every run yields the same value and a single one is kept.
            return this.computedProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                           .GetOrAdd(property,
                                     _ => GetBoolAnnotationValue(objectType,
                                                                 property,
                                                                 Constants.ShortTerms.Computed));
        }

        /// <summary>
        /// Resolves the name through the schema. If that gives null, the typed overload answers
        /// false.
        /// </summary>
        public bool IsComputed(string objectType, string property)
        {
            return IsComputed(this.schema.GetStructuredType(objectType), property);
        }

        public bool IsLinkRecordProp(string objectType, string property)
        {
            return IsLinkRecordProp(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// True only when the property's PreserveInLinkHistory annotation holds true. An absent
        /// annotation or a null value counts as false.
        /// </summary>
        public bool IsLinkRecordProp(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.linkRecordProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                           .GetOrAdd(property,
                                     _ => GetBoolAnnotationValue(objectType,
                                                                 property,
                                                                 Constants.ShortTerms.PreserveInLinkHistory));
        }

        /// <summary>
        /// Same caching pattern as IsComputed, applied to the System term.
        /// </summary>
        public bool IsSystem(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.systemProps.GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                                   .GetOrAdd(property,
                                             _ =>
                                             {
                                                 return GetBoolAnnotationValue(objectType,
                                                                               property,
                                                                               Constants.ShortTerms.System);
                                             });
        }

        public bool IsSystem(string objectType, string property)
        {
            return IsSystem(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// Built on GetSyncedProperty and shares its cache. Any non-null name, including an empty
        /// string, counts as synced.
        /// </summary>
        public bool IsSyncedProperty(IEdmStructuredType objectType, string property)
        {
            return GetSyncedProperty(objectType, property) != null;
        }

        public bool IsSyncedProperty(string objectType, string property)
        {
            return IsSyncedProperty(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// Reads ChangeTrackingSupported from the type annotation once per type, through
        /// GetDeltaAnnotationValue.
        /// </summary>
        public bool IsDeltaEnabled(IEdmStructuredType objectType)
        {
            return this.deltaTypes.GetOrAdd(objectType, _ => GetDeltaAnnotationValue(objectType));
        }

        public bool IsDeltaEnabled(string objectType)
        {
            return IsDeltaEnabled(this.schema.GetStructuredType(objectType));
        }

        /// <summary>
        /// Returns the name held by the SyncedFromADProperty annotation, or null when there is
        /// none.
        /// </summary>
        public string GetSyncedProperty(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return null;
            }

            return this.syncedProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, string>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         return GetStringAnnotationValue(objectType,
                                                                         property,
                                                                         Constants.ShortTerms.SyncedFromADProperty);
                                     });
        }

        public string GetSyncedProperty(string objectType, string property)
        {
            return GetSyncedProperty(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// Forwards to the typed overload below, which holds the cache.
        /// </summary>
        public bool IsHistoryDisabled(string objectType, string property)
        {
            return IsHistoryDisabled(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// A null name or an unresolved type answers false. Otherwise the type-level
        /// DisableCreateHistory term is read once per type.
        /// </summary>
        public bool IsCreateHistoryDisabled(string objectType)
        {
            if (objectType == null)
            {
                return false;
            }

            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return false;
            }

            return this.createHistoryDisabledTypes
                           .GetOrAdd(type,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(type,
                                                                       Constants.ShortTerms.DisableCreateHistory);
                                     });
        }

        /// <summary>
        /// Type-level DisableDeletionOnRestore answer. It is cached in
        /// restoreDeleteHistoryDisabled, which is separate from the delete-history cache below.
        /// </summary>
        public bool IsRestoreDeletionDisabled(IEdmStructuredType type)
        {
            return this.restoreDeleteHistoryDisabled
                           .GetOrAdd(type,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(type,
                                                                       Constants.ShortTerms.DisableDeletionOnRestore);
                                     });
        }

        /// <summary>
        /// Same shape as IsCreateHistoryDisabled, but reads the DisableDeleteHistory term into
        /// deleteHistoryDisabledTypes.
        /// </summary>
        public bool IsDeleteHistoryDisabled(string objectType)
        {
            if (objectType == null)
            {
                return false;
            }

            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return false;
            }

            return this.deleteHistoryDisabledTypes
                           .GetOrAdd(type,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(type,
                                                                       Constants.ShortTerms.DisableDeleteHistory);
                                     });
        }

        /// <summary>
        /// Unresolved names reach the typed overload as null, which answers false.
        /// </summary>
        public bool IsUndeleteEnabled(string objectType, string property)
        {
            var type = this.schema.GetStructuredType(objectType);
            return IsUndeleteEnabled(type, property);
        }

        /// <summary>
        /// True when the property's RestoreLastValueOnUndelete annotation holds true.
        /// </summary>
        public bool IsUndeleteEnabled(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.undeleteRestoreProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(objectType,
                                                                       property,
                                                                       Constants.ShortTerms
                                                                                .RestoreLastValueOnUndelete);
                                     });
        }


        /// <summary>
        /// Property-level DisableChangeHistory check, shared by both IsHistoryDisabled overloads.
        /// </summary>
        public bool IsHistoryDisabled(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.historyDisabledProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(objectType,
                                                                       property,
                                                                       Constants.ShortTerms.DisableChangeHistory);
                                     });
        }

        /// <summary>
        /// Property-level DisableRestore check. It does not consult the type-level switch, so a
        /// caller needing both must ask both overloads.
        /// </summary>
        public bool IsRestoreDisabled(IEdmStructuredType objectType, string property)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.restoreDisabledProps
                           .GetOrAdd(objectType, new ConcurrentDictionary<string, bool>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(objectType,
                                                                       property,
                                                                       Constants.ShortTerms.DisableRestore);
                                     });
        }

        public bool IsRestoreDisabled(string objectType, string property)
        {
            return IsRestoreDisabled(this.schema.GetStructuredType(objectType), property);
        }

        /// <summary>
        /// Type-level variant. An unresolved name answers false before reaching the cache.
        /// </summary>
        public bool IsRestoreDisabled(string objectType)
        {
            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return false;
            }

            return IsRestoreDisabled(type);
        }

        /// <summary>
        /// Reads the same DisableRestore term as the property check, but from the type annotation
        /// and into a separate cache, so a type-wide switch and a per-property switch never share
        /// an entry.
        /// </summary>
        public bool IsRestoreDisabled(IEdmStructuredType objectType)
        {
            if (objectType == null)
            {
                return false;
            }

            return this.restoreDisabledTypes
                           .GetOrAdd(objectType,
                                     _ =>
                                     {
                                         return GetBoolAnnotationValue(objectType, Constants.ShortTerms.DisableRestore);
                                     });
        }

        /// <summary>
        /// Returns the RestoreLastValueOverDefault string for the property. A null name, an
        /// unresolved type or a missing annotation all give null.
        /// </summary>
        public string GetResetDefault(string objectType, string property)
        {
            if (objectType == null)
            {
                return null;
            }

            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return null;
            }

            return this.restoreDefaultsProps
                           .GetOrAdd(type, new ConcurrentDictionary<string, string>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         return GetStringAnnotationValue(type,
                                                                         property,
                                                                         Constants.ShortTerms
                                                                                  .RestoreLastValueOverDefault);
                                     });
        }

        /// <summary>
        /// Not cached and not affected by ResetAsync: each call filters the type's structural
        /// property names by the Required term. For example, with properties Id, Name and Email
        /// where only Name is marked Required, the result is ["Name"].
        /// </summary>
        public IEnumerable<string> GetRequiredProperties(string objectType)
        {
            if (objectType == null)
            {
                return null;
            }

            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return null;
            }

            // ToArray runs every annotation check now and returns a snapshot, rather than a query
            // that would repeat the checks on each enumeration.
            return this.schema.GetStructuralProps(type)
                              .Where(a => GetBoolAnnotationValue(type, a, Constants.ShortTerms.Required))
                              .ToArray();
        }

        /// <summary>
        /// A null name or an unresolved type gives null. A resolved type always gives a non-null
        /// sequence.
        /// </summary>
        public IEnumerable<string> GetNativeMappedProperties(string objectType, string property)
        {
            if (objectType == null)
            {
                return null;
            }

            var type = this.schema.GetStructuredType(objectType);
            if (type == null)
            {
                return null;
            }

            return this.nativeMappedProps
                           .GetOrAdd(type, new ConcurrentDictionary<string, IEnumerable<string>>())
                           .GetOrAdd(property,
                                     _ =>
                                     {
                                         var values = GetStringAnnotationCollectionValue(type,
                                                                                        property,
                                                                                        Constants.ShortTerms
                                                                                                 .MappedFromNativeProperty);
                                         // Names that differ only in case collapse into one entry:
                                         // Mail and mail become a single element, namely the first
                                         // one added.
                                         if (values != null && values.Any())
                                         {
                                             return values.ToHashSet(StringComparer.OrdinalIgnoreCase);
                                         }

                                         // Returning an empty sequence rather than null lets
                                         // callers enumerate without a null check once the type
                                         // has resolved.
                                         return Enumerable.Empty<string>();
                                     });
        }

        /// <summary>
        /// Reads the annotation placed on the type itself, not on any property.
        /// </summary>
        private bool GetDeltaAnnotationValue(IEdmStructuredType type)
        {
            var annotation = this.annotationService.GetTypeAnnotation(type,
                                                                      Constants.ShortTerms.ChangeTrackingSupported);
            if (annotation == null)
            {
                return false;
            }

            // Comparing the nullable value with true turns a missing or null value into false.
            return annotation.Get<bool?>(Constants.ShortTerms.ChangeTrackingSupported) == true;
        }

        /// <summary>
        /// A missing annotation, or one whose value is null, falls through the null-conditional
        /// chain to false.
        /// </summary>
        private bool GetBoolAnnotationValue(IEdmStructuredType edmType, string property, string term)
        {
            if (edmType == null)
            {
                return false;
            }

            return this.annotationService.GetPropertyAnnotation(edmType, property, term)?.Get<bool?>(term) ?? false;
        }

        /// <summary>
        /// Type-level counterpart used for the create, delete and restore switches.
        /// </summary>
        private bool GetBoolAnnotationValue(IEdmStructuredType edmType, string term)
        {
            if (edmType == null)
            {
                return false;
            }

            return this.annotationService.GetTypeAnnotation(edmType, term)?.Get<bool?>(term) ?? false;
        }

        /// <summary>
        /// Null when the type is null, the annotation is missing or its value is null. The callers
        /// cache that null.
        /// </summary>
        private string GetStringAnnotationValue(IEdmStructuredType edmType, string property, string term)
        {
            if (edmType == null)
            {
                return null;
            }

            return this.annotationService.GetPropertyAnnotation(edmType, property, term)?.Get<string>(term);
        }

        /// <summary>
        /// Returns the raw collection as read. GetNativeMappedProperties turns it into a
        /// case-insensitive set.
        /// </summary>
        private IEnumerable<string> GetStringAnnotationCollectionValue(IEdmStructuredType edmType,
                                                                       string property,
                                                                       string term)
        {
            if (edmType == null)
            {
                return null;
            }

            return this.annotationService.GetPropertyAnnotation(edmType, property, term)
                       ?.Get<IEnumerable<string>>(term);
        }

        /// <summary>
        /// Clears all fourteen caches and completes synchronously. Inner per-property dictionaries
        /// go with their outer entries, so the next question builds a fresh one.
        /// </summary>
        public Task ResetAsync()
        {
            this.computedProps.Clear();
            this.linkRecordProps.Clear();
            this.systemProps.Clear();
            this.syncedProps.Clear();
            this.historyDisabledProps.Clear();
            this.restoreDisabledProps.Clear();
            this.restoreDefaultsProps.Clear();
            this.undeleteRestoreProps.Clear();
            this.createHistoryDisabledTypes.Clear();
            this.deleteHistoryDisabledTypes.Clear();
            this.restoreDeleteHistoryDisabled.Clear();
            this.restoreDisabledTypes.Clear();
            this.deltaTypes.Clear();
            this.nativeMappedProps.Clear();
            return Task.CompletedTask;
        }
    }
}
