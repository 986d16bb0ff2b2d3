/*
 * Settings for generating a family of groups, an attribute name/value template, and a set of
 * forest-connection parameters, all as WCF data contracts. FamilyGroupSettings is plain data: most
 * switches are YesOrNoEnum values, and the name, alias, email and script fields are raw strings
 * that nothing here expands or validates. AddManagedForestsParamsStorage adds a second, XML path.
 * ToXml and FromXml run its public properties through one static XmlSerializer, so that XML form
 * works apart from the DataMember attributes.
 */
namespace Cyverex.PolicyManager.Common.Interfaces
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using Cyverex.PolicyManager.Common;

    /// <summary>
    /// No member has a default, so strings and nested settings are null and enums hold their zero
    /// value until set. Paired values such as CreateGroupsIn/CreateGroupsInId and
    /// GroupsOwner/GroupsOwnerId are stored independently, and nothing here keeps them in step.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class FamilyGroupSettings
    {
        [DataMember]
        public string TypeOfGroup { get; set; }

        [DataMember]
        public FamilyGroupTemplate FamilyGroupTemplate { get; set; }

        [DataMember]
        public string DescriptionOfFamily { get; set; }

        [DataMember]
        public string CreateGroupsIn { get; set; }

        [DataMember]
        public string CreateGroupsInId { get; set; }

        [DataMember]
        public string SourceSystem { get; set; }

        [DataMember]
        public string TargetSystem { get; set; }

        [DataMember]
        public YesOrNoEnum CleanupEmptyGroups { get; set; }

        [DataMember]
        public ExistingGroupsProcessing ExistingGroupsProcessing { get; set; }

        [DataMember]
        public YesOrNoEnum CreateGroupForNullValue { get; set; }

        [DataMember]
        public YesOrNoEnum NestHierarchicalProperties { get; set; }

        [DataMember]
        public string GroupNameTemplate { get; set; }

        [DataMember]
        public string GroupName2000Template { get; set; }

        [DataMember]
        public string GroupDisplayNameTemplate { get; set; }

        [DataMember]
        public UpdateGroupsSettings UpdateGroupsSettings { get; set; }

        /// <summary>
        /// The property name and type differ (GroupScope versus GroupScopes). The data member name
        /// follows the property name, so renaming the property changes the wire format.
        /// </summary>
        [DataMember]
        public GroupScopes GroupScope { get; set; }


        [DataMember]
        public string GroupsDescription { get; set; }

        [DataMember]
        public string GroupsNotes { get; set; }

        [DataMember]
        public string GroupsOwner { get; set; }

        [DataMember]
        public string GroupsOwnerId { get; set; }


        /// <summary>
        /// Group contiions to exclude.
        /// </summary>
        [DataMember]
        public string ValuesToExclude { get; set; }

        /// <summary>
        /// Format <from><| chr(9) = tab char<to><| chr(9) = tab char <fileLink>
        /// </summary>
        [DataMember]
        public string ValuesTransformation { get; set; }

        /// <summary>
        /// Script which will be executed once.
        /// </summary>
        [DataMember]
        public string InitializationScript { get; set; }


        [DataMember]
        public PrivacyTeamSettings PrivacyTeamSettings { get; set; }


        [DataMember]
        public SAAccountAsOwnerSettings SAAccountAsOwnerSettings { get; set; }


        [DataMember]
        public string GroupEmailPrefixTemplate { get; set; }

        [DataMember]
        public string GroupEmailSuffix { get; set; }

        [DataMember]
        public string GroupAliasTemplate { get; set; }

        [DataMember]
        public YesOrNoEnum HideFromGAL { get; set; }

        [DataMember]
        public MemberJoinRestriction JoinGroup { get; set; }

        [DataMember]
        public MemberDepartRestriction LeaveGroup { get; set; }

        [DataMember]
        public YesOrNoEnum AllowExternalSenders { get; set; }

        [DataMember]
        public YesOrNoEnum SendCopiesOfConversations { get; set; }

        [DataMember]
        public YesOrNoEnum CreateTeamPerGroup { get; set; }

        [DataMember]
        public YesOrNoEnum AllowGuests { get; set; }

        [DataMember]
        public string AcceptMessagesFrom { get; set; }

        [DataMember]
        public string DeclineMessagesFrom { get; set; }
    }

    /// <summary>
    /// A bare name/value pair with no checks; either string may be null.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class FamilyGroupTemplate
    {
        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public string AttributeValue { get; set; }
    }


    /// <summary>
    /// Unlike the other contracts in this file, this DataContract gives no Namespace, so its
    /// contract namespace is derived from the CLR namespace.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AddManagedForestsParamsStorage
    {
        /// <summary>
        /// This is built once when the type initializes and shared by FromXml and ToXml.
        /// XmlSerializer works from public read/write properties, so DataMember has no effect on
        /// this XML.
        /// </summary>
        [XmlIgnore()]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(AddManagedForestsParamsStorage));


        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string PwdEnc { get; set; }

        [DataMember]
        public string Dc { get; set; }

        [DataMember]
        public ManagedForestsOptions ExchOpt { get; set; }


        public static AddManagedForestsParamsStorage FromXml(string strXml)
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)))
            {
                // Prohibit makes the reader throw on any DOCTYPE, and a null resolver stops it
                // fetching external resources.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                // Nothing is caught here. A null string, malformed XML or a different root element
                // throws to the caller, whereas LicenseActionModel.FromXml returns null in those
                // cases.
                return _serializer.Deserialize(reader) as AddManagedForestsParamsStorage;
            }
        }


        public string ToXml()
        {
            var xml = new StringBuilder();
            // The declaration is written by hand, and OmitXmlDeclaration stops the writer adding a
            // second one. The result is exactly one declaration followed by the indented element.
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");

            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.Unicode, OmitXmlDeclaration = true };

            using (var writer = XmlWriter.Create(xml, settings))
            {
                _serializer.Serialize(writer, this);
            }
            return xml.ToString();
        }
    }
}
