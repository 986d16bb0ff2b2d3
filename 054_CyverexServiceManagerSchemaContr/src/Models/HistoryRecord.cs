/*
 * Describes one recorded change to another object, plus a small type that holds the added and
 * removed values of a single changed property. Each property keeps its value under its own name
 * through GetMember and SetMember, so reading a missing key yields the type's default (null, 0,
 * false or DateTime.MinValue), and assigning null keeps the key holding null. A stored value of
 * another type is converted on read, so for example a long becomes an int and a DateTimeOffset
 * becomes a UTC DateTime.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    /// <summary>
    /// The attributes on this class are metadata only; the class adds no checks of its own beyond
    /// its typed accessors and ToString.
    /// </summary>
    [DynamicType("Modified Properties")]
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    [DisableDeletion(Value = true)]
    public class historyRecord : entity
    {
        public historyRecord()
        {
        }

        [System]
        [DisplayName("Last State Identifier")]
        [HideColumn]
        public string lastStateId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// A string stored here is parsed as an enum name or number on read; a string that fails to
        /// parse reads as the enum's default value.
        /// </summary>
        [System]
        [DefaultSet]
        public objectChangeType changeType
        {
            get => GetMember<objectChangeType>();
            set => SetMember(value);
        }

        /// <summary>
        /// nestedType and nestedDisplayType share the display name "Object Type" but are stored
        /// under separate keys.
        /// </summary>
        [System]
        [DefaultSet]
        [DisplayName("Object Type")]
        public string nestedType
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        [Computed]
        [DisplayName("Object Type")]
        public string nestedDisplayType
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// Reads back only a value stored as a string array or one convertible to it; anything else
        /// reads as null.
        /// </summary>
        [System]
        [DefaultSet]
        public string[] modifiedProperties
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        [Computed]
        public string[] modifiedPropertyNames
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        [DisplayName("Checkpoint Identifier")]
        public string checkPointId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [DefaultSet]
        [DisplayName("Severity")]
        public severity severity
        {
            get => GetMember<severity>();
            set => SetMember(value);
        }

        [System]
        public string correlationId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string objectId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        public alert[] alerts
        {
            get => GetMember<alert[]>();
            set => SetMember(value);
        }

        /// <summary>
        /// A missing value reads as DateTime.MinValue, not null, and a stored DateTimeOffset is
        /// returned as its UTC time.
        /// </summary>
        [System]
        [Generated(Option = GeneratedOption.Auto | GeneratedOption.Insert)]
        [DefaultSet]
        public DateTime createdDateTime
        {
            get => GetMember<DateTime>();
            set => SetMember(value);
        }

        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Insert | GeneratedOption.Update)]
        [DisplayName("Modified date")]
        public DateTime lastModifiedDateTime
        {
            get => GetMember<DateTime>();
            set => SetMember(value);
        }

        [System]
        public string initiatorId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        [DefaultSet]
        public string initiatorName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// If entity derives from GraphObject and a plain GraphObject is stored here, the read
        /// returns a new entity that shares the stored dictionary, so edits through it change the
        /// stored value too.
        /// </summary>
        [System]
        public entity initiator
        {
            get => GetMember<entity>();
            set => SetMember(value);
        }

        [System]
        public string originatingSystemId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string auditLogId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// A stored long, or any other convertible number, is turned into an int by
        /// Convert.ChangeType; a missing value reads 0.
        /// </summary>
        [System]
        [HideColumn]
        public int kind
        {
            get => GetMember<int>();
            set => SetMember(value);
        }

        /// <summary>
        /// A missing value and a stored false both read false; use IsValueSet to tell them apart.
        /// </summary>
        [System]
        [HideColumn]
        public bool restored
        {
            get => GetMember<bool>();
            set => SetMember(value);
        }

        [System]
        [HideColumn]
        public int flags
        {
            get => GetMember<int>();
            set => SetMember(value);
        }

        /// <summary>
        /// Because the type is nullable, a missing key reads null, while a stored DateTimeOffset is
        /// returned as its UTC DateTime.
        /// </summary>
        [System]
        public DateTime? auditDateTime
        {
            get => GetMember<DateTime?>();
            set => SetMember(value);
        }

        [System]
        [Generated(Option = GeneratedOption.Insert)]
        public DateTime? eventDateTime
        {
            get => GetMember<DateTime?>();
            set => SetMember(value);
        }

        [System]
        public string[] auditCategories
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        public discoveryStatus discoveryStatus
        {
            get => GetMember<discoveryStatus>();
            set => SetMember(value);
        }

        public objectCategory[] categories
        {
            get => GetMember<objectCategory[]>();
            set => SetMember(value);
        }

        [System]
        public auditLogEvent auditLogEvent
        {
            get => GetMember<auditLogEvent>();
            set => SetMember(value);
        }

        [System]
        public auditLogEvent[] relatedAuditLogEvents
        {
            get => GetMember<auditLogEvent[]>();
            set => SetMember(value);
        }

        [System]
        [Computed]
        public historyRecord[] relatedHistoryRecords
        {
            get => GetMember<historyRecord[]>();
            set => SetMember(value);
        }

        [System]
        [Computed]
        public entity targetObject
        {
            get => GetMember<entity>();
            set => SetMember(value);
        }

        [System]
        public string targetObjectName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        [Computed]
        public entity originatingSource
        {
            get => GetMember<entity>();
            set => SetMember(value);
        }

        [Computed]
        [DisplayName("Modified Properties")]
        [HideColumn]
        public modifiedProperty[] modifiedValues
        {
            get => GetMember<modifiedProperty[]>();
            set => SetMember(value);
        }

        [System]
        public string[] targetObjectLocations
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        public string[] targetObjectLocationIds
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }

        [System]
        public keyValuePair[] parameters
        {
            get => GetMember<keyValuePair[]>();
            set => SetMember(value);
        }

        /// <summary>
        /// Missing strings print empty and a missing createdDateTime prints DateTime.MinValue;
        /// originalId and GetJoinedModifiedProps are defined outside this class.
        /// </summary>
        public override string ToString()
        {
            return $"Time: {createdDateTime} Name: {targetObjectName} ObjType: {nestedType} Type: {changeType} ObjId: {originalId} Props: {this.GetJoinedModifiedProps()}";
        }
    }

    /// <summary>
    /// One changed property: its key name, a display name, and the values that were added and
    /// removed.
    /// </summary>
    public class modifiedProperty : GraphObject
    {
        [DisplayName("Modified Property")]
        public string name
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// Shares its display label with name but is stored under its own key.
        /// </summary>
        [DisplayName("Modified Property")]
        public string displayName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// Read as object, so the conversion returns the stored value unchanged, whether it is a
        /// scalar, an array or a nested graph.
        /// </summary>
        public object added
        {
            get => GetMember<object>();
            set => SetMember(value);
        }

        public object removed
        {
            get => GetMember<object>();
            set => SetMember(value);
        }
    }
}
