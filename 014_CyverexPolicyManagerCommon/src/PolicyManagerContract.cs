/*
 * Defines the serializable data contracts that carry policy-manager data: attribute policies,
 * roles and scopes, replication hashes, server, service and license details, debug logs, policy
 * rules, web forms and dynamic-group configuration. Every class is marked for
 * DataContractSerializer, and all but FormOverridesLog are also marked [Serializable].
 * ReplicationInfo and PolicyRule add their own XML round trip through one static XmlSerializer per
 * type: ToXml writes a utf-8 declaration by hand and then serializes with the writer's own
 * declaration switched off, and FromXml refuses DTDs and returns null on any failure.
 * FormOverridesLog only writes XML, builds a fresh serializer on each call and declares utf-16.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager.Common
{
    #region  DataContract Inline Definitions

    /// <summary>
    /// Every member is nullable and starts as null, so "not set" stays distinct from false, zero or
    /// an empty string. The initializers equal the type defaults, which matters because
    /// DataContractSerializer skips constructors, so a deserialized instance looks the same as one
    /// built with new.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AttributePolicyDetails
    {

        [DataMember]
        public bool? IsRequired { get; set; } = null;

        [DataMember]
        public bool? IsReadOnly { get; set; } = null;

        /// <summary>
        /// Hide the attribute from the user
        /// </summary>
        [DataMember]
        public bool? IsHidden { get; set; } = null;

        /// <summary>
        ///  Min length for the attribute
        /// </summary>
        [DataMember]
        public int? MinValue { get; set; } = null;

        /// <summary>
        ///  Maximum length for the attribute
        /// </summary>
        [DataMember]
        public int? MaxValue { get; set; } = null;

        /// <summary>
        ///  Mask definition
        /// </summary>
        [DataMember]
        public string Mask { get; set; } = null;

        /// <summary>
        ///  Error message regarding mask
        /// </summary>
        [DataMember]
        public string MaskError { get; set; } = null;


        /// <summary>
        ///  Override label
        /// </summary>
        [DataMember]
        public string OvrLabel { get; set; } = null;

        /// <summary>
        /// Generation rule
        /// </summary>
        [DataMember]
        public string Generation { get; set; } = null;

        /// <summary>
        /// Alternative generation rule
        /// </summary>
        [DataMember]
        public string AltGenerationPolicy { get; set; } = null;

        /// <summary>
        /// restrict value usage
        /// </summary>
        [DataMember]
        public string ProhibitChars { get; set; } = null;


        /// <summary>
        ///  Lists default value
        /// </summary>
        [DataMember]
        public string DefaultValue { get; set; } = null;


        [DataMember]
        public string PossibleValues { get; set; } = null;


        [DataMember]
        public bool? AllowManual { get; set; } = null;

        /// <summary>
        /// this policy is based on custom policy
        /// </summary>
        [DataMember]
        public string CustomPolicy { get; set; } = null;
    }



    /// <summary>
    /// Plain bools with no unset state, unlike the nullable flags in AttributePolicyDetails; a
    /// missing value reads as false.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AttributeSecurityDetails
    {
        [DataMember]
        public bool IsReadOnly { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }
    }

    [Serializable]
    [DataContract]
    public class RoleDefinition
    {

        [DataMember]
        public bool IsDisabled { get; set; } = false;

        [DataMember]
        public string Name { get; set; } = null;

        [DataMember]
        public GroupMembershipRule TrusteesRule { get; set; } = null;

        [DataMember]
        public ScopeDefinition Scope { get; set; } = null;
    }

    /// <summary>
    /// None of the lists is created up front, so every consumer must treat a null list as empty
    /// before enumerating it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ScopeDefinition
    {
        [DataMember]
        public List<ScopeItem> AvailableExtensions { get; set; } = null;

        /// <summary>
        /// Can be null
        /// </summary>
        [DataMember]
        public List<ScopeItem> AvailableWebRules { get; set; } = null;

        /// <summary>
        /// Can be null
        /// </summary>
        [DataMember]
        public List<ScopeItem> AvailableRules { get; set; } = null;

        [DataMember]
        public List<AttributePolicyDefinition> AttributeSecurityDefinition { get; set; } = null;

        /// <summary>
        /// Holds bare Guids rather than ScopeItem entries, so it carries no extension id or tag.
        /// </summary>
        [DataMember]
        public List<Guid> DisabledPickers { get; set; } = null;
    }

    /// <summary>
    /// RuleId is a non-nullable Guid, so an item built without one carries Guid.Empty rather than
    /// null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ScopeItem
    {
        [DataMember]
        public Guid RuleId { get; set; }

        [DataMember]
        public string ExtensionId { get; set; }

        [DataMember]
        public string Tag { get; set; } = null;
    }

    [Serializable]
    [DataContract]
    public class SubscriberInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Ip { get; set; }

        [DataMember]
        public string DisplaName { get; set; }

        [DataMember]
        public DateTime SyncAtDate { get; set; }
    }

    /// <summary>
    /// Only Id has [DataMember], so DataContractSerializer transfers Id alone and drops Hash, Value
    /// and Tag. XmlSerializer, as used by ReplicationInfo.ToXml, ignores DataMember and writes
    /// every public read/write property, so all four appear in that XML, with Hash as base64 text.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ReplicationHash
    {
        [DataMember]
        public string Id { get; set; }
        public byte[] Hash { get; set; }
        public string Value { get; set; } // do not apply to network transfer

        public ReplicationTagEnum Tag { get; set; }
    }

    /// <summary>
    /// Groups replication hashes into six categories. It can also be turned into a standalone XML
    /// string and read back with ToXml and FromXml.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ReplicationInfo
    {
        /// <summary>
        /// Built once when the type is first used and shared by ToXml and FromXml, so the
        /// serialization setup cost is paid only once.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(ReplicationInfo));
        /// <summary>
        /// Serializes this instance into a string, starting with a hand-written utf-8 declaration
        /// line followed by an indented body.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            // With OmitXmlDeclaration set, this line is the only declaration. Output goes to a
            // string, so the Encoding setting changes only the declaration the writer would have
            // produced, not the characters.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            // Disposing the writer flushes its buffer into sb. Reading sb before the using block
            // ends could return truncated XML.
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses XML produced by ToXml. It returns null instead of throwing, so callers cannot
        /// tell malformed input from a wrong root element or a null string.
        /// </summary>
        public static ReplicationInfo FromXml(string xml)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
                {
                    // Any DOCTYPE in the input makes the reader throw an XmlException, which the
                    // catch below turns into null.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    return (ReplicationInfo)_serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {

                // Reached on any exception. This includes an ArgumentNullException from
                // StringReader when xml is null.
                return null;
            }
        }
        [DataMember]
        public List<ReplicationHash> Licenses { get; set; } = null;

        [DataMember]
        public List<ReplicationHash> Roles { get; set; } = null;

        [DataMember]
        public List<ReplicationHash> ExtStatuses { get; set; } = null;

        [DataMember]
        public List<ReplicationHash> Rules { get; set; } = null;

        [DataMember]
        public List<ReplicationHash> WebQryAdminUnits { get; set; } = null;

        [DataMember]
        public List<ReplicationHash> CustomSettings { get; set; } = null;
    }

    /// <summary>
    /// Version is free text here. Nothing in this type parses or compares it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectedServerInfo
    {
        [DataMember]
        public string Fqdn { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string Version { get; set; }
    }

    /// <summary>
    /// The members match System.Version, where MajorRevision and MinorRevision are the high and low
    /// 16 bits of Revision (for example, Revision 65539 gives 1 and 3). Nothing here keeps the
    /// fields consistent with one another or with Version.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ServiceVersionInfo
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

        [DataMember]
        public int Build { get; set; }

        [DataMember]
        public int Revision { get; set; }

        [DataMember]
        public short MajorRevision { get; set; }

        [DataMember]
        public short MinorRevision { get; set; }
    }

    /// <summary>
    /// CpuCores and RamInstalled start at 0, so zero means "not reported" as well as a real zero.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ServiceInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string CpuModel { get; set; }

        [DataMember]
        public int CpuCores { get; set; } = 0;

        [DataMember]
        public long RamInstalled { get; set; } = 0;

        [DataMember]
        public string ServerId { get; set; }
    }


    [Serializable]
    [DataContract]
    public class InstallHistoryItem
    {
        [DataMember]
        public string ServerId { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public DateTime InstallTime { get; set; }
    }

    /// <summary>
    /// Bundles status counters and lists that a client can show as required actions. The two string
    /// lists have no initializer and stay null unless filled.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ServiceActionRequiredInfo
    {
        [DataMember]
        public ServiceActionRequiredEnum
            ActionRequiredFlags
        {
            get;
            set;
        }
        [DataMember]
        public int ErrorsInRulesLast24Hours
        {
            get; set;
        }
        [DataMember]
        public int ExpiresInDays
        {
            get; set;
        }

        /// <summary>
        /// Still carries [DataMember], so it remains part of the wire contract and peers keep
        /// exchanging it despite [Obsolete].
        /// </summary>
        [DataMember]
        [Obsolete]
        public int NotCompletedRolesConvfiguration
        {
            get; set;
        }

        [DataMember]
        public string LastSessionInitError
        {
            get; set;
        }

        [DataMember]
        public List<string> NotInstalled
        {
            get; set;
        }
        [DataMember]
        public List<string> VersionIncompatible
        {
            get; set;
        }
    }

    [Serializable]
    [DataContract]
    public class TenantInfo
    {
        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string AzureAppId { get; set; }

        [DataMember]
        public string AzureAuthUrl { get; set; }
        /// <summary>
        /// Null by default, not an empty list.
        /// </summary>
        [DataMember]
        public List<string> Domains { get; set; } = null;
    }

    [Serializable]
    [DataContract]
    public class ExtResult
    {
        [DataMember]
        public bool Result { get; set; }
        [DataMember]
        public string Details { get; set; }

    }

    [Serializable]
    [DataContract]
    public class DebugLogResult
    {
        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public string Level { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DebugLogInfo
    {
        /// <summary>
        /// Name of the debug log
        /// </summary>
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public long FileSize { get; set; }

        [DataMember]
        public long TotalSize { get; set; }
    }

    [Serializable]
    [DataContract]
    public class SendDebugLogData
    {
        [DataMember]
        public string LogFile { get; set; }

        [DataMember]
        public string SendTo { get; set; }

        [DataMember]
        public string TicketId { get; set; } = null;

        [DataMember]
        public string Comment { get; set; } = null;
    }

    /// <summary>
    /// Zip travels as base64 text under both DataContractSerializer and XmlSerializer.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DownloadDebugLog
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public byte[] Zip { get; set; } = null;
    }

    [Serializable]
    [DataContract]
    public class ExtensionContentData
    {
        [DataMember]
        public string ExtName { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Content { get; set; }

        [DataMember]
        public string ExtId { get; set; }
    }

    /// <summary>
    /// Expired and IssuedOn are strings, so their format is whatever the producer wrote. Nothing
    /// here parses them as dates.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseExtensionInfo
    {
        [DataMember]
        public string ExtId { get; set; }

        [DataMember]
        public string ExtName { get; set; }

        [DataMember]
        public string LicenseType { get; set; }

        [DataMember]
        public bool Valid { get; set; }

        [DataMember]
        public bool FreeWareMode { get; set; }

        [DataMember]
        public string Expired { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public string IssuedTo { get; set; }

        [DataMember]
        public int NonHybridUsersCount { get; set; }

        [DataMember]
        public int UsersCount { get; set; }

        [DataMember]
        public string IssuedOn { get; set; }

        /// <summary>
        /// Reuses PpObjVals, the same entry type as RuleScopeValue.Tags and PpObj.Vals.
        /// </summary>
        [DataMember]
        public List<PpObjVals> LicenseParameters { get; set; } = null;

        [DataMember]
        public byte[] Key { get; set; } = null;

        [DataMember]
        public byte[] TrialKey { get; set; } = null;
    }

    [Serializable]
    [DataContract]
    public class PpObj
    {
        [DataMember]
        public List<PpObjVals> Vals { get; set; } = null;

        [DataMember]
        public string OType { get; set; }
    }

    [Serializable]
    [DataContract]
    public class PpObjVals
    {
        [DataMember]
        public string VType { get; set; }

        [DataMember]
        public string Pn { get; set; } = null;

        [DataMember]
        public string Pv { get; set; } = null;
    }

    [Serializable]
    [DataContract]
    public class RuleScopeValue
    {
        [DataMember]
        public Guid RuleId { get; set; }

        [DataMember]
        public string Scope { get; set; }

        [DataMember]
        public List<PpObjVals> Tags { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ExtSetVal
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Val { get; set; }
    }

    /// <summary>
    /// DataContractSerializer writes the inherited Id and Val before Tag, because base-class
    /// members come first in a derived contract.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ExtSetValTag : ExtSetVal
    {
        [DataMember]
        public string Tag { get; set; } = null;
    }

    /// <summary>
    /// Under XmlSerializer, the XmlAttribute markers make this an element such as &lt;Category
    /// Name="a" Value="b" /&gt;. DataContractSerializer ignores them and writes Name and Value as
    /// child elements.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class Category
    {
        [XmlAttribute("Name")]
        [DataMember]
        public string Name { get; set; }

        [XmlAttribute("Value")]
        [DataMember]
        public string Value { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    [KnownType(typeof(RetentionPolicyRule))]
    [XmlInclude(typeof(RetentionPolicyRule))]
    [KnownType(typeof(PSQueryPolicyRule))]
    [XmlInclude(typeof(PSQueryPolicyRule))]
    [KnownType(typeof(PSGroupPolicyRule))]
    [XmlInclude(typeof(PSGroupPolicyRule))]
    [KnownType(typeof(PSFamilyGroupPolicyRule))]
    [XmlInclude(typeof(PSFamilyGroupPolicyRule))]
    public partial class PolicyRule
    {
        /// <summary>
        /// The KnownType and XmlInclude markers on the class let both serializers handle the four
        /// listed subclasses wherever a PolicyRule is declared. XmlSerializer marks such an
        /// instance with xsi:type, and FromXml returns it as that subclass.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(PolicyRule));
        [DataMember]
        public Guid RuleId { get; set; }

        /// <summary>The admin unit (its id as text) the rule was created for.</summary>
        [DataMember]
        public string AdminUnits { get; set; }

        //
        // Summary:
        //     Facilitates instantiatin of an object
        [XmlAttribute("Type")]
        [DataMember]
        public RuleTypeHandleEnum Type { get; set; }

        //
        // Summary:
        //     IPolicyRule.GetRuleType returns user,device ... see RuleTypeEnum
        [DataMember]
        public RuleTypeEnum RuleType { get; set; }

        //
        // Summary:
        //     Rule has been enabled
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public List<Category> Categories { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public NotificationSettings Notification { get; set; }

        [DataMember]
        public PmSchedule Schedule { get; set; }

        [DataMember]
        public List<string> Labels { get; set; }

        /// <summary>
        /// Like Type, this is written as an attribute on the rule's root element by XmlSerializer,
        /// not as a child element.
        /// </summary>
        [XmlAttribute("EnabledInFreeWareMode")]
        [DataMember]
        public bool EnabledInFreeWareMode { get; set; }

        //
        // Summary:
        //     Design this rule by the extension
        [DataMember]
        public string SourceExtId { get; set; }

        //
        // Summary:
        //     Reference to a templat rule design this rule by rule
        [DataMember]
        public Guid SourceTemplateRuleId { get; set; }

        /// <summary>
        /// Nullable, unlike SourceTemplateRuleId, which falls back to Guid.Empty when unset.
        /// </summary>
        [DataMember]
        public Guid? AdminUnitId { get; set; }

        /// <summary>
        /// Follows the ShouldSerialize naming convention that XmlSerializer recognizes. When
        /// AdminUnitId is null, the element is left out entirely instead of being written as an
        /// empty or nil element, and reading it back leaves the property null.
        /// </summary>
        public bool ShouldSerializeAdminUnitId()
        {
            return AdminUnitId != null;
        }

        [DataMember]
        public CreatorInfo CreatorInfo { get; set; }

        /// <summary>
        /// Reuses the CreatorInfo type for the last modifier.
        /// </summary>
        [DataMember]
        public CreatorInfo ModifyInfo { get; set; }

        [DataMember]
        public DateTime WhenCreated { get; set; }

        /// <summary>
        /// Nullable, unlike WhenCreated, so a rule can have a creation time and no update time.
        /// </summary>
        [DataMember]
        public DateTime? WhenUpdated { get; set; }


        /// <summary>
        /// Same steps as ReplicationInfo.ToXml, but when cutHead is true the declaration is
        /// skipped. For example, ToXml(true) yields a bare &lt;PolicyRule ...&gt; fragment that can
        /// be embedded inside another XML document.
        /// </summary>
        public string ToXml(bool cutHead = false)
        {
            StringBuilder sb = new StringBuilder();
            if (!cutHead)
            {
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            }
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            // Disposal flushes the writer into sb. The string must be taken after this block.
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads back the output of ToXml, with or without the declaration. A subclass marked with
        /// xsi:type comes back as that subclass, cast to PolicyRule.
        /// </summary>
        public static PolicyRule FromXml(string xml)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    return (PolicyRule)_serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {

                // Any failure gives null, including malformed XML, a DTD, a wrong root element or
                // a null string.
                return null;
            }
        }
    }
    /// <summary>
    /// Adds no members of its own. Being listed in PolicyRule's KnownType and XmlInclude markers
    /// lets it round-trip as its own type.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class RetentionPolicyRule : PolicyRule
    {



    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class ReplicationParameters
    {
        /// <summary>
        /// OriginatorId and DoNotReplicate are independent values. Nothing in this class ties one
        /// to the other.
        /// </summary>
        [DataMember]
        public bool DoNotReplicate { get; set; }

        // OriginatorId that rule is not replicated back
        [DataMember]
        public string OriginatorId { get; set; }

    }

    /// <summary>
    /// The XmlElement markers give no name, so each element is named after its property, which is
    /// also XmlSerializer's default.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class WebFormDefinition
    {
        [System.Xml.Serialization.XmlElement]
        [DataMember]
        public string DilaogOptions { get; set; }

        [System.Xml.Serialization.XmlElement]
        [DataMember]
        public string CommandDialogTemplate { get; set; } = null;

        [System.Xml.Serialization.XmlElement]
        [DataMember]
        public string Form { get; set; }

        [System.Xml.Serialization.XmlElement]
        [DataMember]
        public string Schema { get; set; }

        [DataMember]
        public List<CmdLetCommand> GetObjectPropertiesCommands { get; set; }

        [DataMember]
        public List<CmdLetCommand> ValidateCommands { get; set; } = null;

        [DataMember]
        public RulesFlagsEnum Flags { get; set; }

        [System.Xml.Serialization.XmlElement]
        [DataMember]
        public string AltHelpLink { get; set; } = null;

        /// <summary>
        /// publish rule to extended javascript pane on SPOT
        /// </summary>
        [DataMember]
        public RuleWebPublish PublishInfo { get; set; } = null;

        /// <summary>
        /// Starts at 0. Like the other initializers, this equals the type default, so deserialized
        /// instances match new ones.
        /// </summary>
        [DataMember]
        public int UpgradeCode { get; set; } = 0;
    }

    /// <summary>
    /// The innermost level of the DgConfigurationInfo tree: a name, an optional Cmd string and a
    /// list of ExtSetVal parameters.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class DgQueryRule
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Cmd { get; set; } = null;

        [DataMember]
        public List<ExtSetVal> Parameters { get; set; } = null;
    }

    /// <summary>
    /// One configuration entry under DgConfigurationInfo. It carries a MembershipTypenum type plus
    /// optional lists of ExtSetVal identities and DgQueryRule queries, both null until set.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class DgConfigRule
    {
        [DataMember]
        public MembershipTypenum Type { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<ExtSetVal> ObjectIdentities { get; set; } = null;

        [DataMember]
        public List<DgQueryRule> DgQueryRules { get; set; } = null;
    }

    /// <summary>
    /// The root of the tree: DgConfigurationInfo holds DgConfigRule items, and each of those can
    /// hold DgQueryRule items.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class DgConfigurationInfo
    {
        [DataMember]
        public List<DgConfigRule> DgConfigRules { get; set; }
    }

    /// <summary>
    /// Unlike the other types, it has neither [Serializable] nor [DataContract]. It is written out
    /// only through the XmlSerializer path in ToXml.
    /// </summary>
    public class FormOverridesLog
    {
        /// <summary>
        /// Renames the list for XmlSerializer, giving
        /// &lt;FormOverrides&gt;&lt;Setting&gt;...&lt;/Setting&gt;&lt;/FormOverrides&gt;.
        /// </summary>
        [XmlArray("FormOverrides")]
        [XmlArrayItem("Setting")]
        [DataMember]
        public List<PoShSettingOverride> FormOverrides { get; set; } = null;

        /// <summary>
        /// Creates a new serializer on every call instead of caching one in a static field as
        /// ReplicationInfo and PolicyRule do.
        /// </summary>
        public string ToXml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(FormOverridesLog));
            StringBuilder sb = new StringBuilder();
            // Declares utf-16, which matches the UTF-16 string the method returns.
            // Encoding.Unicode below is also UTF-16, so the declaration and settings agree.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = System.Text.Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            // The writer is disposed before sb is read, which flushes all output into the builder.
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }
    }
    #endregion
}
