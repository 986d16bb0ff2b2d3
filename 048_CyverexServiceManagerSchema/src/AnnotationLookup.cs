/*
 * Answers questions about OData structured types and their properties by reading annotation terms
 * through the annotation service, and caches most of those answers. Lookups by type name first
 * resolve the name through the schema, then take the same path as lookups by IEdmStructuredType.
 * Per-property answers live in two-level concurrent dictionaries keyed by type and then by
 * property name. Per-type answers live in one-level dictionaries keyed by type, and every cache is
 * filled lazily with GetOrAdd on first request. Cached answers, false and null included, stay
 * until ResetAsync clears them, so changed annotations are only seen after a reset.
 */
#nullable enable
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using SystemTask = System.Threading.Tasks.Task;

namespace Cyverex.ServiceManager.Schema {
    using Contracts.Constants;

    /// <summary>
    /// Serves both the annotation lookup contract and the schema cache contract; the cache side is
    /// met by ResetAsync.
    /// </summary>
    public class AnnotationLookup : IAnnotationLookup, ISchemaCache {
        // ReSharper disable once NotAccessedField.Local
        readonly ILog logger;
        /// <summary>
        /// Source of every annotation value, called from the annotation helpers and
        /// GetPossibleValues, mostly inside GetOrAdd factories so repeat lookups skip it;
        /// GetRequiredProperties is the exception and queries it on every call.
        /// </summary>
        readonly IAnnotationService annotationService;
        /// <summary>
        /// Resolves type names to IEdmStructuredType instances and lists their properties; the
        /// instances it returns serve as cache keys, so cache hits depend on how those instances
        /// compare as dictionary keys.
        /// </summary>
        readonly ISchema schema;

        public AnnotationLookup(ISchema schema, IAnnotationService annotationService, ILog logger)
        {
            this.logger = logger;
            this.annotationService = annotationService;
            this.schema = schema;
        }

        /// <summary>
        /// Each two-level cache holds the answer for exactly one annotation term; the term is not
        /// part of the key, so a cache must never be shared between terms. Inner dictionaries use
        /// the default ordinal comparer, so "Name" and "name" are separate entries, each fetched
        /// once.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> computedProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> linkRecordProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> systemProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> historyDisabledProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> showAsParentProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> hiddenProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> hiddenVirtualizedProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> restoreDisabledProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> undeleteRestoreProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> lookupKeys = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> keys = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> systemChanges = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> changeFromNullDisabled = new();
        /// <summary>
        /// String-valued caches store null for properties lacking the annotation, so a missing
        /// value is remembered and not queried again until reset.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> syncedProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> restoreDefaultsProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> formatters = new();
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> nullDecorators = new();
        /// <summary>
        /// Each entry is either a case-insensitive HashSet or an empty sequence, as chosen in
        /// GetNativeMappedProperties.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, IEnumerable<string>>> nativeMappedProps = new();
        /// <summary>
        /// A null entry records that the property has no possible-values annotation.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, PossibleValues>> possibleValues = new();

        /// <summary>
        /// Per-type flags, each read from a type-level annotation rather than a property-level one.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, bool> dynamicTrackingTypes = new();
        readonly ConcurrentDictionary<IEdmStructuredType, bool> createHistoryDisabledTypes = new();
        readonly ConcurrentDictionary<IEdmStructuredType, bool> deleteHistoryDisabledTypes = new();
        readonly ConcurrentDictionary<IEdmStructuredType, bool> restoreDeleteHistoryDisabled = new();
        readonly ConcurrentDictionary<IEdmStructuredType, bool> restoreDisabledTypes = new();
        readonly ConcurrentDictionary<IEdmStructuredType, bool> deltaTypes = new();

        /// <summary>
        /// Null is a valid cached answer here, meaning the type carries no such annotation.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, int?> restoreTimeouts = new();
        readonly ConcurrentDictionary<IEdmStructuredType, string?> displayNames = new();
        /// <summary>
        /// Case-insensitive name sets built once per type; the cached instance itself is handed to
        /// callers, so changes made through the returned set persist in the cache.
        /// </summary>
        readonly ConcurrentDictionary<IEdmStructuredType, HashSet<string>> auxHistoryProps = new();
        readonly ConcurrentDictionary<IEdmStructuredType, HashSet<string>> excludedFromLastState = new();

        /// <inheritdoc />
        public bool IsComputed(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.Computed, computedProps);

        /// <inheritdoc />
        public bool IsComputed(string objectType, string property) => IsComputed(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public bool IsLinkRecordProp(string objectType, string property) =>
            IsLinkRecordProp(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public bool IsLinkRecordProp(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.PreserveInLinkHistory, linkRecordProps);

        /// <inheritdoc />
        public bool IsSystem(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.System, systemProps);

        /// <inheritdoc />
        public bool IsSystem(string objectType, string property) => IsSystem(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public bool IsSyncedProperty(IEdmStructuredType objectType, string property) => GetSyncedProperty(objectType, property) != null;

        /// <inheritdoc />
        public bool IsSyncedProperty(string objectType, string property) =>
            IsSyncedProperty(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public bool IsDeltaEnabled(IEdmStructuredType objectType) => deltaTypes.GetOrAdd(objectType,
            _ => GetBoolAnnotationValue(objectType, ShortTerms.ChangeTrackingSupported));

        /// <inheritdoc />
        public bool IsDeltaEnabled(string objectType) => IsDeltaEnabled(schema.GetStructuredType(objectType));

        /// <inheritdoc />
        public bool IsDynamicTrackingEnabled(IEdmStructuredType objectType) =>
            dynamicTrackingTypes.GetOrAdd(objectType,
                _ => GetBoolAnnotationValue(objectType, ShortTerms.TrackDynamicProperties));

        /// <inheritdoc />
        public string? GetSyncedProperty(IEdmStructuredType? objectType, string? property)
        {
            // A null type, as the string overload passes when a name does not resolve, returns
            // null before any cache is touched.
            if (objectType == null)
                return null;

            // Both levels are created on demand, and property is the inner key, so it must not be
            // null because ConcurrentDictionary rejects null keys. IsSyncedProperty counts any
            // non-null result as synced, so an annotation holding an empty string still counts.
            return syncedProps.GetOrAdd(objectType, _ => new())
                .GetOrAdd(property,
                    _ => GetStringAnnotationValue(objectType, property, ShortTerms.SyncedFromADProperty));
        }

        /// <inheritdoc />
        public string? GetDisplayName(string? objectType)
        {
            // The name goes to the schema as is; when no type comes back, the typed overload
            // returns null.
            return GetDisplayName(schema.GetStructuredType(objectType));
        }

        /// <inheritdoc />
        public string? GetDisplayName(IEdmStructuredType? objectType)
        {
            if (objectType == null)
            {
                return null;
            }
            
            // A type without the annotation caches null, so the service is asked once per type
            // between resets.
            return displayNames.GetOrAdd(objectType,
                _ => GetStringAnnotationValue(objectType, ShortTerms.DisplayName));
        }

        /// <inheritdoc />
        public string? GetSyncedProperty(string? objectType, string? property) =>
            GetSyncedProperty(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public bool IsHistoryDisabled(string objectType, string property) =>
            IsHistoryDisabled(schema.GetStructuredType(objectType), property);

        /// <inheritdoc />
        public string? GetPropertyFormatter(string? objectType, string? property)
        {
            // Null or empty names return null without consulting the schema, unlike
            // GetDisplayName, which forwards any name.
            if (string.IsNullOrEmpty(objectType) || string.IsNullOrEmpty(property))
            {
                return null;
            }

            return GetPropertyFormatter(schema.GetStructuredType(objectType), property);
        }

        /// <inheritdoc />
        public string? GetPropertyFormatter(IEdmStructuredType? objectType, string? property)
        {
            if (objectType == null)
                return null;

            // Formatter strings come from the property-level FormatValue term and are cached per
            // type and property, null included.
            return formatters.GetOrAdd(objectType, _ => new())
                .GetOrAdd(property, _ => GetStringAnnotationValue(objectType, property, ShortTerms.FormatValue));
        }

        /// <inheritdoc />
        public string? GetNullDecorator(string objectType, string property) =>
            GetStringValue(objectType, property, ShortTerms.NullValueDecorator, nullDecorators);

        /// <inheritdoc />
        public string? GetNullDecorator(IEdmStructuredType objectType, string property) =>
            GetStringValue(objectType, property, ShortTerms.NullValueDecorator, nullDecorators);

        /// <inheritdoc />
        public PossibleValues? GetPossibleValues(string? objectType, string? property)
        {
            // Blank names are screened with IsEmpty before the type is resolved.
            if (objectType.IsEmpty() || property.IsEmpty())
            {
                return null;
            }
            
            return GetPossibleValues(schema.GetStructuredType(objectType), property);
        }

        /// <inheritdoc />
        public PossibleValues? GetPossibleValues(IEdmStructuredType? objectType, string? property)
        {
            if (objectType == null)
            {
                return null;
            }
            
            // Built lazily: the service returns the property's annotation bag, and the
            // PossibleValues term is read from it as a GraphObject sequence.
            return possibleValues.GetOrAdd(objectType, _ => new())
                    .GetOrAdd(property, _ =>
                    {
                        // Only the PossibleValues term is requested; a null bag from the service
                        // ends as a null list through the null-conditional call.
                        var list = annotationService.GetPropertyAnnotation(objectType, property, new[]
                            {
                                ShortTerms.PossibleValues,
                            })
                            ?.Get<IEnumerable<GraphObject>?>(ShortTerms.PossibleValues);

                        // Caching null here means a property without choices is not queried again
                        // until reset.
                        if (list == null)
                        {
                            return null;
                        }
                        
                        // The wrapper is built once and shared by every later caller for this type
                        // and property.
                        return new PossibleValues(list);
                    });
        }

        public bool IsHidden(string objectType, string property)
        {
            // Null or empty type names count as not hidden.
            if (String.IsNullOrEmpty(objectType))
                return false;
            
            // An unresolved name passes a null type on, which GetBoolValue also answers with
            // false.
            return IsHidden(schema.GetStructuredType(objectType)!, property);
        }

        /// <inheritdoc />
        public bool IsHidden(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.HideProperty, hiddenProps);

        /// <inheritdoc />
        public bool IsHiddenWhenVirtualized(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.HideWhenVirtualized, hiddenVirtualizedProps);

        /// <inheritdoc />
        public bool IsChangeFromNullHistoryDisabled(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.DisableChangeFromEmptyHistory, changeFromNullDisabled);

        /// <inheritdoc />
        public bool IsExcludedFromLastState(IEdmStructuredType objectType, string property) =>
            GetExcludedFromLastState(objectType).Contains(property);

        /// <inheritdoc />
        public ISet<string> GetExcludedFromLastState(string objectType) =>
            GetExcludedFromLastState(schema.GetStructuredType(objectType)!);

        /// <inheritdoc />
        public ISet<string> GetExcludedFromLastState(IEdmStructuredType objectType)
        {
            // Guards null despite the non-nullable parameter, since the string overload can pass
            // one; the empty set returned in that case is fresh and not cached.
            if (objectType == null)
                return new HashSet<string>();

            // Scans the type's schema properties once and keeps the names whose
            // ExcludeFromLastState flag is true. For example, if Notes and Owner are flagged, the
            // cached set is {Notes, Owner}, and IsExcludedFromLastState(type, "notes") returns
            // true because the set ignores case.
            return excludedFromLastState.GetOrAdd(objectType,
                _ => schema.GetProperties(objectType)
                     .Where(d => GetBoolAnnotationValue(objectType, d.Name, ShortTerms.ExcludeFromLastState))
                     .Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        /// <inheritdoc />
        public int? GetRestoreTimeout(string objectType)
        {
            var entityType = schema.GetStructuredType(objectType!);
            // An unknown type returns null without creating a cache entry.
            if (entityType == null)
                return null;

            // Reads the type-level RetrievalTimeoutOnRestore term as a nullable int; when it is
            // absent, null is cached.
            return restoreTimeouts.GetOrAdd(entityType,
                _ => GetIntAnnotationValue(entityType, ShortTerms.RetrievalTimeoutOnRestore));
        }

        /// <inheritdoc />
        public bool IsSystemChange(string objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.SystemChangeHistory, systemChanges);

        /// <inheritdoc />
        public bool IsSystemChange(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.SystemChangeHistory, systemChanges);

        /// <inheritdoc />
        public bool IsCreateHistoryDisabled(string objectType)
        {
            // Null names and unresolved types both answer false and leave the cache untouched.
            if (objectType == null) return false;
            var type = schema.GetStructuredType(objectType);

            if (type == null)
                return false;

            // The type-level DisableCreateHistory flag is cached per type.
            return createHistoryDisabledTypes.GetOrAdd(type,
                _ => GetBoolAnnotationValue(type, ShortTerms.DisableCreateHistory));
        }

        /// <inheritdoc />
        public bool IsRestoreDeletionDisabled(IEdmStructuredType type)
        {
            // There is no null check here: type is used directly as a dictionary key, so it must
            // be non-null.
            return restoreDeleteHistoryDisabled.GetOrAdd(type,
                _ => GetBoolAnnotationValue(type, ShortTerms.DisableDeletionOnRestore));
        }

        /// <inheritdoc />
        public bool IsDeleteHistoryDisabled(string objectType)
        {
            // As in IsCreateHistoryDisabled, null and unresolved names answer false without
            // caching.
            if (objectType == null) return false;
            var type = schema.GetStructuredType(objectType);

            if (type == null)
                return false;
            
            return deleteHistoryDisabledTypes.GetOrAdd(type,
                _ => GetBoolAnnotationValue(type, ShortTerms.DisableDeleteHistory));
        }

        /// <inheritdoc />
        public bool IsUndeleteEnabled(string objectType, string property)
        {
            // Resolution may yield null; GetBoolValue in the typed overload then answers false.
            var type = schema.GetStructuredType(objectType);
            return IsUndeleteEnabled(type, property);
        }

        /// <inheritdoc />
        public bool IsUndeleteEnabled(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.RestoreLastValueOnUndelete, undeleteRestoreProps);

        /// <inheritdoc />
        public bool IsHistoryDisabled(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.DisableChangeHistory, historyDisabledProps);

        /// <inheritdoc />
        public bool IsShownAsParent(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.ShowAsParentProperty, showAsParentProps);

        /// <inheritdoc />
        public bool IsRestoreDisabled(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.DisableRestore, restoreDisabledProps);

        /// <inheritdoc />
        public bool IsLookupKey(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.LookupKey, lookupKeys);

        /// <inheritdoc />
        public bool IsKey(IEdmStructuredType objectType, string property) =>
            GetBoolValue(objectType, property, ShortTerms.Key, keys);

        /// <inheritdoc />
        public bool IsRestoreDisabled(string objectType, string property)
        {
            // Property-level DisableRestore is cached in restoreDisabledProps, apart from the
            // type-level answer in restoreDisabledTypes, even though both read the same term.
            return IsRestoreDisabled(schema.GetStructuredType(objectType), property);
        }

        /// <inheritdoc />
        public bool IsRestoreDisabled(string objectType)
        {
            var impType = schema.GetStructuredType(objectType);
            // An unknown type name counts as restore allowed.
            if (impType == null)
            {
                return false;
            }
            
            return IsRestoreDisabled(impType);
        }

        /// <inheritdoc />
        public bool IsRestoreDisabled(IEdmStructuredType objectType)
        {
            if (objectType == null)
            {
                return false;
            }
            
            // Same term as the property overload, but read from the type's own annotations.
            return restoreDisabledTypes.GetOrAdd(objectType,
                _ => GetBoolAnnotationValue(objectType, ShortTerms.DisableRestore));
        }

        /// <inheritdoc />
        public string? GetResetDefault(string objectType, string property)
        {
            // A null name or an unknown type returns null and caches nothing.
            if (objectType == null)
                return null;
            var type = schema.GetStructuredType(objectType);

            if (type == null)
                return null;

            // Caches the RestoreLastValueOverDefault string per property, null when the annotation
            // is absent.
            return restoreDefaultsProps.GetOrAdd(type, _ => new())
                .GetOrAdd(property, _ => GetStringAnnotationValue(type, property, ShortTerms.RestoreLastValueOverDefault));
        }

        /// <inheritdoc />
        public IEnumerable<string>? GetRequiredProperties(string objectType)
        {
            // A null name yields an empty sequence, while a name that does not resolve yields
            // null, so callers must handle both.
            if (objectType == null)
                return Enumerable.Empty<string>();

            var type = schema.GetStructuredType(objectType);

            if (type == null)
                return null;

            // Not cached: each call walks the type's structural properties, queries the Required
            // term for each, and materialises the matches with ToArray.
            return schema.GetStructuralProps(type).Where(a => GetBoolAnnotationValue(type, a, ShortTerms.Required)).ToArray();
        }

        /// <inheritdoc />
        public IEnumerable<string> GetAuxHistoryProperties(string objectType)
        {
            // A null name yields an empty sequence, but an unresolved name below yields null.
            if (objectType == null)
                return Enumerable.Empty<string>();

            var type = schema.GetStructuredType(objectType);
            if (type == null)
                return null;

            // Reads the type-level AuxiliaryHistoryParameters collection once. A missing or empty
            // collection is stored as an empty set, so a cached answer is never null.
            return auxHistoryProps.GetOrAdd(type,
                _ =>
                {
                    var x = GetStringAnnotationCollectionValue(type, ShortTerms.AuxiliaryHistoryParameters);
                    if (x != null && x.Any())
                        return x.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    return new HashSet<string>();
                });
        }

        /// <inheritdoc />
        public IEnumerable<string>? GetNativeMappedProperties(string objectType, string property)
        {
            // A null name or an unknown type returns null without caching.
            if (objectType == null)
                return null;

            var type = schema.GetStructuredType(objectType);

            if (type == null)
                return null;

            return nativeMappedProps.GetOrAdd(type, _ => new())
                .GetOrAdd(property,
                    _ =>
                    {
                        // Reads the property-level MappedFromNativeProperty collection. For
                        // example, a value of ["mail", "Mail"] collapses to one entry, "mail",
                        // because the set ignores case.
                        var x = GetStringAnnotationCollectionValue(type, property, ShortTerms.MappedFromNativeProperty);

                        if (x != null && x.Any())
                            return x.ToHashSet(StringComparer.OrdinalIgnoreCase);

                        // Empty or missing collections cache an empty sequence rather than null.
                        return Enumerable.Empty<string>();
                    });
        }

        /// <summary>
        /// Shared path for per-property flags: it finds or creates the type's inner dictionary,
        /// then the property entry, and queries the service only on a miss. On concurrent first
        /// access GetOrAdd may run the factory more than once, so the service can be asked twice,
        /// but only one value is kept.
        /// </summary>
        bool GetBoolValue(IEdmStructuredType? objectType, string property, string term,
            ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> values)
        {
            if (objectType == null)
                return false;

            return values.GetOrAdd(objectType, _ => new())
                .GetOrAdd(property, _ => GetBoolAnnotationValue(objectType, property, term));
        }
        
        /// <summary>
        /// Empty type names answer false; otherwise the resolved type, possibly null, goes to the
        /// typed overload.
        /// </summary>
        bool GetBoolValue(string objectType, string property, string term,
            ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, bool>> values)
        {
            if (String.IsNullOrEmpty(objectType))
                return false;
            
            return GetBoolValue(schema.GetStructuredType(objectType), property, term, values);
        }

        /// <summary>
        /// String counterpart of GetBoolValue, caching null when the service has no value.
        /// </summary>
        string? GetStringValue(IEdmStructuredType? objectType, string property, string term,
            ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> values)
        {
            if (objectType == null)
                return null;

            return values.GetOrAdd(objectType, _ => new())
                .GetOrAdd(property, _ => GetStringAnnotationValue(objectType, property, term));
        }
        
        /// <summary>
        /// Rejects null or empty type or property names before resolving the type.
        /// </summary>
        string? GetStringValue(string? objectType, string? property, string term,
            ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, string>> values)
        {
            if (string.IsNullOrEmpty(objectType) || string.IsNullOrEmpty(property))
                return null;
            
            return GetStringValue(schema.GetStructuredType(objectType), property, term, values);
        }

        /// <summary>
        /// Asks the service for just this term on the property and passes false as the fallback
        /// argument; a null bag from the service also becomes false.
        /// </summary>
        bool GetBoolAnnotationValue(IEdmStructuredType? edmType, string property, string term)
            => edmType == null
                ? false
                : annotationService.GetPropertyAnnotation(edmType, property, new[]
                {
                    term,
                })?.Get(term, false) ?? false;

        /// <summary>
        /// Type-level flag read as bool? with false as the fallback argument, then coalesced so
        /// that a null value also means false.
        /// </summary>
        bool GetBoolAnnotationValue(IEdmStructuredType? edmType, string term)
            => edmType == null
                ? false
                : annotationService.GetTypeAnnotation(edmType, new []
                {
                    term,
                })?.Get<bool?>(term, false) ?? false;

        /// <summary>
        /// Type-level integer; a null type or a null bag from the service yields null.
        /// </summary>
        int? GetIntAnnotationValue(IEdmStructuredType? edmType, string term)
            => edmType == null
                ? null
                : annotationService.GetTypeAnnotation(edmType, new []
                {
                    term,
                })?.Get<int?>(term) ?? null;

        /// <summary>
        /// Property-level string; null when the type is null or the service returns no bag.
        /// </summary>
        string? GetStringAnnotationValue(IEdmStructuredType? edmType, string? property, string term)
            => edmType == null
                ? null
                : annotationService.GetPropertyAnnotation(edmType, property, new[]
                {
                    term,
                })?.Get<string?>(term);
        
        /// <summary>
        /// Type-level string, resolved the same way as the property-level variant.
        /// </summary>
        string? GetStringAnnotationValue(IEdmStructuredType? edmType, string term)
            => edmType == null
                ? null
                : annotationService.GetTypeAnnotation(edmType, new[]
                {
                    term,
                })?.Get<string?>(term);
        
        
        /// <summary>
        /// A null type gives an empty sequence, but a null bag from the service gives null, which
        /// is why callers check for both null and Any.
        /// </summary>
        IEnumerable<string>? GetStringAnnotationCollectionValue(IEdmStructuredType? edmType, string? property, string term)
            => edmType == null
                ? Enumerable.Empty<string>()
                : annotationService.GetPropertyAnnotation(edmType, property, new[]
                {
                    term,
                })?.Get<IEnumerable<string>?>(term);
        
        /// <summary>
        /// Type-level counterpart, with the same split between an empty sequence and null.
        /// </summary>
        IEnumerable<string>? GetStringAnnotationCollectionValue(IEdmStructuredType? edmType, string term)
            => edmType == null
                ? Enumerable.Empty<string>()
                : annotationService.GetTypeAnnotation(edmType, new[]
                {
                    term,
                })?.Get<IEnumerable<string>?>(term);

        /// <summary>
        /// Clears every cache so the next lookup of each answer goes back to the annotation
        /// service; the work is synchronous and a completed task is returned. Clearing is per
        /// dictionary, not atomic across them, so a concurrent lookup can see some caches emptied
        /// and others not yet.
        /// </summary>
        public SystemTask ResetAsync()
        {
            // Every cache field must appear in this list, or its entries outlive a reset; the
            // order of clearing does not matter.
            computedProps.Clear();
            linkRecordProps.Clear();
            systemProps.Clear();
            syncedProps.Clear();
            historyDisabledProps.Clear();
            showAsParentProps.Clear();
            restoreDisabledProps.Clear();
            restoreDefaultsProps.Clear();
            undeleteRestoreProps.Clear();
            createHistoryDisabledTypes.Clear();
            deleteHistoryDisabledTypes.Clear();
            restoreDeleteHistoryDisabled.Clear();
            restoreDisabledTypes.Clear();
            deltaTypes.Clear();
            nativeMappedProps.Clear();
            hiddenProps.Clear();
            hiddenVirtualizedProps.Clear();
            changeFromNullDisabled.Clear();
            auxHistoryProps.Clear();
            excludedFromLastState.Clear();
            formatters.Clear();
            nullDecorators.Clear();
            lookupKeys.Clear();
            keys.Clear();
            systemChanges.Clear();
            displayNames.Clear();
            dynamicTrackingTypes.Clear();
            possibleValues.Clear();
            restoreTimeouts.Clear();
            return SystemTask.CompletedTask;
        }
    }
}
