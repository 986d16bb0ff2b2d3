using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    /// <summary>
    /// Answers schema questions about a type and property by reading annotations; most members take
    /// either an EDM type or a type name.
    /// </summary>
    public interface IAnnotationLookup
    {
        #region "Object type specific annotations"

        bool IsComputed(IEdmStructuredType objectType, string property);

        bool IsComputed(string objectType, string property);

        bool IsSystem(IEdmStructuredType objectType, string property);

        bool IsSystem(string objectType, string property);

        bool IsRestoreDisabled(IEdmStructuredType objectType, string property);

        bool IsRestoreDisabled(string objectType, string property);

        /// <summary>
        /// Overloads without a property ask about the whole type.
        /// </summary>
        bool IsRestoreDisabled(string objectType);

        bool IsRestoreDisabled(IEdmStructuredType objectType);

        bool IsDynamicTrackingEnabled(IEdmStructuredType objectType);

        bool IsKey(IEdmStructuredType objectType, string property);

        bool IsRestoreDeletionDisabled(IEdmStructuredType objectType);

        string GetResetDefault(string objectType, string property);

        bool IsSyncedProperty(IEdmStructuredType objectType, string property);

        bool IsSyncedProperty(string objectType, string property);

        bool IsLookupKey(IEdmStructuredType objectType, string property);

        string GetSyncedProperty(IEdmStructuredType objectType, string property);

        string GetSyncedProperty(string objectType, string property);

        /// <summary>
        ///     Returns whether this object type has delta queries enabled.
        /// </summary>
        /// <param name="objectType"></param>
        bool IsDeltaEnabled(IEdmStructuredType objectType);

        bool IsDeltaEnabled(string objectType);

        /// <summary>
        ///     Indicates that object tracking should be not disabled when object is deleted.
        ///     Doesn't mean that the object type supports restore/undelete.
        ///     The opposite property is <see cref="IsRestoreDeletionDisabled" />.
        /// </summary>
        /// <param name="objectType"></param>
        bool IsUndeleteEnabled(string objectType, string property);

        bool IsUndeleteEnabled(IEdmStructuredType objectType, string property);

        bool IsHistoryDisabled(string objectType, string property);

        bool IsHistoryDisabled(IEdmStructuredType objectType, string property);

        bool IsCreateHistoryDisabled(string objectType);

        bool IsDeleteHistoryDisabled(string objectType);


        #endregion

        #region "Annotations that do not apply to any specific object type"

        /// <summary>
        /// Name-based overload; the EDM type overload below checks only the attribute, not
        /// conditional hide expressions.
        /// </summary>
        bool IsHidden(string objectType, string property);

        /// <summary>
        ///     Returns whether the specified business object property is hidden. Internal
        ///     use check as it doesn't support conditional hide expression, it just checks
        ///     the attribute and not the property.
        /// </summary>
        /// <param name="property"></param>
        bool IsHidden(IEdmStructuredType objectType, string property);

        bool IsHiddenWhenVirtualized(IEdmStructuredType objectType, string property);


        /// <summary>
        ///     Whether the property is one of the System* props like SystemChangeType.
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="property"></param>
        bool IsSystemChange(string objectType, string property);

        bool IsSystemChange(IEdmStructuredType objectType, string property);

        bool IsLinkRecordProp(string objectType, string property);

        bool IsLinkRecordProp(IEdmStructuredType objectType, string property);

        IEnumerable<string> GetRequiredProperties(string objectType);
        IEnumerable<string> GetAuxHistoryProperties(string objectType);
        /// <summary>
        ///     Returns a set of native values that could potentially map to
        ///     the given property.
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="property"></param>
        IEnumerable<string> GetNativeMappedProperties(string objectType, string property);

        string GetDisplayName(string objectType);

        string GetDisplayName(IEdmStructuredType objectType);

        string GetPropertyFormatter(string objectType, string property);

        string GetNullDecorator(string objectType, string property);

        PossibleValues GetPossibleValues(string objectType, string property);

        bool IsShownAsParent(IEdmStructuredType objectType, string property);

        bool IsChangeFromNullHistoryDisabled(IEdmStructuredType objectType, string property);

        bool IsExcludedFromLastState(IEdmStructuredType objectType, string property);

        /// <summary>
        /// Returns a set, so each property name appears at most once.
        /// </summary>
        ISet<string> GetExcludedFromLastState(IEdmStructuredType objectType);
        ISet<string> GetExcludedFromLastState(string objectType);

        /// <summary>
        /// Null when no timeout is defined for the type.
        /// </summary>
        int? GetRestoreTimeout(string objectType);

        #endregion
    }
}
