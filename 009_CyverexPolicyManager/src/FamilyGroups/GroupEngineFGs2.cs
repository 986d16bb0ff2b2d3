/*
 * Defines the data carried through family-group processing. FGKeyInfo is the key name/value pair
 * and rule id that is stored as XML in a virtual attribute and read back from it. GroupInfo is the
 * per-group record of key, group object or id, operation, status and membership outcome. The
 * static classes supply the display strings used as operations, statuses and report property
 * names. GroupProperties is a case-insensitive name-to-value bag.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Tasks;
using Cyverex.PolicyManager.Common.WInterfaces.Log;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.WinService.Common.Diagres;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace Cyverex.PolicyManager.FamilyGroups
{
    /// <summary>
    /// Serializes to a root element FGKeyInfo, with KeyName and KeyValue as XML attributes and
    /// IdOfFG as a child element.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("FGKeyInfo")]    
    public class FGKeyInfo
    {
        [System.Xml.Serialization.XmlAttribute("KeyName")]
        public string KeyName
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute("KeyValue")]
        public string KeyValue
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlElement("IdOfFG")]
        public string IdOfFG
        {
            get;
            set;
        }

        /// <summary>
        /// A null VaData or a blank value gives null instead of an exception. Malformed XML still
        /// makes XmlSerializer throw InvalidOperationException.
        /// </summary>
        public static FGKeyInfo FromVaData(VaData vaData)
        {
            if (vaData == null || string.IsNullOrWhiteSpace(vaData.ValueStr)) return null;
            return FromXml(vaData.ValueStr);
        }

        /// <summary>
        /// One serializer is built once and reused by FromXml and ToXml.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(FGKeyInfo));

        /// <summary>
        /// Constructor required for deserialization
        /// </summary>
        public FGKeyInfo()
        {
        }

        /// <summary>
        /// IdOfFG is left null here; AddGroupObjectsToVA sets it after construction.
        /// </summary>
        public FGKeyInfo(string keyName, string keyValue)
        {
            this.KeyName = keyName;
            this.KeyValue = keyValue;
        }

        /// <summary>
        /// DTD processing is prohibited and no resolver is set, so input with a DOCTYPE fails to
        /// read and no external resources are fetched. Output that is not an FGKeyInfo gives null.
        /// </summary>
        public static FGKeyInfo FromXml(string strXml)
        {
            FGKeyInfo res = null;
            using (var reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                res = _serializer.Deserialize(reader) as FGKeyInfo;
            }

            return res;
        }

        /// <summary>
        /// The utf-16 declaration is written by hand and the writer omits its own, so the text
        /// holds exactly one declaration. A writer over a StringBuilder ignores the Encoding
        /// setting. The result is indented, with KeyName and KeyValue on the FGKeyInfo element and
        /// an IdOfFG child.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            var writerSettings = new System.Xml.XmlWriterSettings { Indent = true, Encoding = System.Text.Encoding.Unicode, OmitXmlDeclaration = true };
            using (var writer = System.Xml.XmlWriter.Create(sb, writerSettings))
            {
                _serializer.Serialize(writer, this);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The parameterless constructor sets Status to OK and creates an empty MembershipStatus. Every
    /// other constructor chains to it, so MembershipStatus is never null after construction, and a
    /// null status argument becomes OK.
    /// </summary>
    class GroupInfo
    {
        public GroupInfo()
        {
            Status = FGStatuses.OK;
            // This dictionary uses the default, case-sensitive comparer, unlike those in
            // FGExecutionContext.
            MembershipStatus = new Dictionary<string, string>();
        }

        /// <summary>
        /// Records a group by its PSObject, which makes IsExisting true.
        /// </summary>
        public GroupInfo(FGKeyInfo keyInfo, PSObject group, string status) : this()
        {
            KeyInfo = keyInfo;
            Group = group;
            Status = status ?? FGStatuses.OK;
        }

        /// <summary>
        /// Records a group by id only, which makes IsFGExisting true while IsExisting stays false.
        /// </summary>
        public GroupInfo(FGKeyInfo keyInfo, string groupId, bool isJoined) : this()
        {
            KeyInfo = keyInfo;
            GroupId = groupId;
            IsJoined = isJoined;
        }

        public GroupInfo(string keyName, string keyValue, PSObject group, string status): this()
        {
            KeyInfo = new FGKeyInfo(keyName, keyValue);
            Group = group;
            Status = status ?? FGStatuses.OK;
        }

        public string GroupId
        {
            get;
            set;
        }

        public string GroupName
        {
            get;
            set;
        }

        public PSObject Group
        {
            get;
            set;
        }

        public IList<PSObject> Members
        {
            get;
            set;
        }

        public FGKeyInfo KeyInfo
        {
            get;
            set;
        }

        public string Operation
        {
            get;
            set;
        }

        /// <summary>
        /// OK, Skipped, Error 
        /// </summary>
        public string Status
        {
            get;
            set;
        }

        public IDictionary<string, string> MembershipStatus
        {
            get;
            set;
        }

        public string Error
        {
            get;
            set;
        }

        public string Details
        {
            get;
            set;
        }

        /// <summary>
        /// IsExisting depends on the Group object being set, IsFGExisting on GroupId. The two are
        /// set by different constructors, so either can be true without the other.
        /// </summary>
        public bool IsExisting
        {
            get
            {
                return Group != null;
            }
        }
        public bool IsFGExisting
        {
            get
            {
                return GroupId != null;
            }
        }

        /// <summary>
        /// If group was created by current code execution then value is always false.
        /// </summary>
        public bool IsJoined
        {
            get; set;
        }

        /// <summary>
        /// Any status other than OK counts as an error, including Skipped and the long
        /// duplicate-name messages. IsError and IsOk are therefore always opposites.
        /// </summary>
        public bool IsError
        {
            get
            {
                return Status != FGStatuses.OK;
            }
        }

        public bool IsOk
        {
            get
            {
                return Status == FGStatuses.OK;
            }
        }
    }

    /// <summary>
    /// Operations for FamilyGroup GroupInfo
    /// </summary>
    static class FGOperations
    {
        /// <summary>
        /// These are display strings, assigned to GroupInfo.Operation and compared as plain text.
        /// </summary>
        public static readonly string CreateNewGroup = "Create new group";
        public static readonly string UpdateMembership = "Update membership";
        public static readonly string AddMemberToNewGroup = "Add member to new group";
        public static readonly string AddMember = "Add member";
        public static readonly string RemoveMember = "Remove member";
        public static readonly string RemoveMemberWithGroupDeletion = "Remove member with group deletion";
        public static readonly string ExcludedValue = "Excluded value";
        public static readonly string ExistingThirdPartyGroupTakeOver = "Existing third-party group: take over";
        public static readonly string ExistingThirdPartyGroupSkipped = "Existing third-party group: skipped";
        public static readonly string ExistingThirdPartyGroupAddMember = "Existing third-party group: add member";
        public static readonly string ExistingThirdPartyGroupRemoveMember = "Existing third-party group: remove member";
        public static readonly string EmptyGroupRemoved = "Empty group removed";
        public static readonly string EmptyGroupIgnored = "Empty group ignored";
        public static readonly string UpdateGroupSettings = "Update group settings";
    }

    /// <summary>
    /// Statuses for FamilyGroup GroupInfo
    /// </summary>
    static class FGStatuses
    {
        public static readonly string OK = "OK";
        public static readonly string Skipped = "Skipped";
        public static readonly string Error = "Error";
        /// <summary>
        /// These messages are stored directly as a Status value, so a GroupInfo carrying one
        /// reports IsError.
        /// </summary>
        public static readonly string GroupExistsInAnotherFG = "A group with this name exists already in another Family Group. Active Directory does not allow duplicate group names.";
        public static readonly string GroupO365ExistsInAnotherFG = "A group with this name exists already in another Family Group. Family group does not allow duplicate group names.";
    }

    /// <summary>
    /// Property names for FamilyGroup GroupInfo
    /// </summary>
    static class FGPropertyNames
    {
        public static readonly string Action = "Action";
        public static readonly string GroupId = "GroupId";
        public static readonly string Member = "Member";
        public static readonly string ChangedMember = "ChangedMember";
        public static readonly string UserPrincipalName = "UserPrincipalName";

        public static readonly string DistinguishedName = "DistinguishedName";
        public static readonly string GroupName = "GroupName";
        public static readonly string KeyAttrValue = "KeyAttrValue";
        public static readonly string Operation = "Operation";
        public static readonly string Status = "Status";
        public static readonly string GroupDN = "GroupDN";
        public static readonly string Details = "Details";
        public static readonly string GroupLocation = "GroupLocation";

        public static readonly string Name = "Name";
        public static readonly string ObjectGUID = "ObjectGUID";
        public static readonly string DisplayName = "DisplayName";
    }

    /// <summary>
    /// FamilyGroup group properties
    /// </summary>
    class GroupProperties
    {
        /// <summary>
        /// Reading a missing name returns null rather than throwing; setting a name adds or
        /// replaces it. Lookups ignore case, so "name" and "Name" share one entry.
        /// </summary>
        public object this[string name]
        {
            get
            {
                if (!properties.ContainsKey(name))
                    return null;
                return properties[name];
            }
            set
            {
                properties[name] = value;
            }
        }

        public ICollection<string> PropertyNames
        {
            get
            {
                return properties.Keys;
            }
        }

        /// <summary>
        /// The dictionary is public, so callers can also change it directly, bypassing the indexer.
        /// </summary>
        public Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
