using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    /// <summary>
    /// Offers lookups of model annotations for object types and their members.
    /// </summary>
    public interface IAnnotationLookup
    {
        #region Complex Access

        /// <summary>
        /// Determines whether the given object type and property are
        /// computed.
        /// </summary>
        /// <param name="objectType">
        /// The object type model.
        /// </param>
        /// <param name="property">
        /// The property name.
        /// </param>
        /// <returns>
        /// True if the property is computed; false if otherwise.
        /// </returns>
        bool IsComputed(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the given object type and property are
        /// computed.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The property name.
        /// </param>
        /// <returns>
        /// True if the property is computed; false if otherwise.
        /// </returns>
        bool IsComputed(String objectType, String property);

        /// <summary>
        /// Determines whether the given object type and member are
        /// system.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if the member is system; false if otherwise.
        /// </returns>
        bool IsSystem(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the given object type and member are
        /// system.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if the member is system; false if otherwise.
        /// </returns>
        bool IsSystem(String objectType, String property);

        /// <summary>
        /// Determines whether the given object type and member are
        /// excluded from restore.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if the member is excluded from restore; false if otherwise.
        /// </returns>
        bool IsRestoreDisabled(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the given object type and member are
        /// excluded from restore.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if the member is excluded from restore; false if otherwise.
        /// </returns>
        bool IsRestoreDisabled(String objectType, String property);

        /// <summary>
        /// Determines whether the given object is excluded from restore.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if the object is excluded from restore; false if otherwise.
        /// </returns>
        bool IsRestoreDisabled(String objectType);

        /// <summary>
        /// Determines whether the given object is excluded from restore.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if the object is excluded from restore; false if otherwise.
        /// </returns>
        bool IsRestoreDisabled(IEdmStructuredType objectType);

        /// <summary>
        /// Determines whether deleted objects are disabled from being restored.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if the restore of deleted objects for the object type is disabled; otherwise false.
        /// </returns>
        bool IsRestoreDeletionDisabled(IEdmStructuredType objectType);

        /// <summary>
        /// Gets the default value if the property is set to an empty value during restore. Defaults
        /// to empty.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// Returns the value to be used as the default when an empty value is detected.
        /// </returns>
        String GetResetDefault(String objectType, String property);

        /// <summary>
        /// Determines whether the member is synced to another value.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True to indicate the member is synced with another value; otherwise false.
        /// </returns>
        Boolean IsSyncedProperty(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the member is synced to another value.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True to indicate the member is synced with another value; otherwise false.
        /// </returns>
        Boolean IsSyncedProperty(String objectType, String property);

        /// <summary>
        /// Gets the property name to which this property is synced to. Empty or null if not synced.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// Returns the property to which the value is synced with; otherwise null or empty when not synced.
        /// </returns>
        String GetSyncedProperty(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Gets the property name to which this property is synced to. Empty or null if not synced.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// Returns the property to which the value is synced with; otherwise null or empty when not synced.
        /// </returns>
        String GetSyncedProperty(String objectType, String property);

        /// <summary>
        /// Determines whether the object type supports deltas.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if deltas are supported for the object type; otherwise false.
        /// </returns>
        Boolean IsDeltaEnabled(IEdmStructuredType objectType);

        /// <summary>
        /// Determines whether the object type supports deltas.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if deltas are supported for the object type; otherwise false.
        /// </returns>
        Boolean IsDeltaEnabled(String objectType);

        /// <summary>
        /// Determines whether the member supports undelete.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if undelete is supported; otherwise false.
        /// </returns>
        Boolean IsUndeleteEnabled(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the member supports undelete.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if undelete is supported; otherwise false.
        /// </returns>
        Boolean IsUndeleteEnabled(String objectType, String property);

        /// <summary>
        /// Determines whether history is disabled for the given member.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if history is disabled; otherwise false.
        /// </returns>
        Boolean IsHistoryDisabled(String objectType, String property);

        /// <summary>
        /// Determines whether history is disabled for the given member.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if history is disabled; otherwise false.
        /// </returns>
        Boolean IsHistoryDisabled(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Determines whether the object type's create history is disabled.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if history is disabled; otherwise false.
        /// </returns>
        Boolean IsCreateHistoryDisabled(String objectType);

        /// <summary>
        /// Determines whether the object type's delete history is disabled.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// True if history is disabled; otherwise false.
        /// </returns>
        Boolean IsDeleteHistoryDisabled(String objectType);

        /// <summary>
        /// Determines whether this is a link record member.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if this is a record member.
        /// </returns>
        bool IsLinkRecordProp(String objectType, String property);

        /// <summary>
        /// Determines whether this is a link record member.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <param name="property">
        /// The member name.
        /// </param>
        /// <returns>
        /// True if this is a record member.
        /// </returns>
        bool IsLinkRecordProp(IEdmStructuredType objectType, String property);

        /// <summary>
        /// Gets all required properties for this object; including candidate and primary keys.
        /// </summary>
        /// <param name="objectType">
        /// The object type.
        /// </param>
        /// <returns>
        /// Returns a collection of properties which are required.
        /// </returns>
        IEnumerable<String> GetRequiredProperties(String objectType);

        /// <summary>
        /// Gets native mapped properties.
        /// </summary>
        IEnumerable<String> GetNativeMappedProperties(String objectType, String property);
        #endregion
    }
}
