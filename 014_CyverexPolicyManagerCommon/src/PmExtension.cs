/*
 * Defines serializable data types for policy-extension definitions and related records. Most types
 * carry DataMember attributes for DataContractSerializer, and many also carry Xml attributes that
 * fix element and attribute names for XmlSerializer. PmExtension is the root type: FromXml parses
 * a string into its object graph and ToXml writes it back, with settings, scripts, command
 * references and other lists held as nested types. ServiceAdoptionValues and O365AuthInfo follow
 * the same FromXml/ToXml pattern, each with its own cached serializer. O365AuthInfo adds
 * ToSecureXml and FromSecureXml, which pass its XML through DiffieHellman.EcDiffieHellman and
 * DcDiffieHellman around the plain XML step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    #region PmExtension
    /// <summary>
    /// Root of an extension definition, read and written by XmlSerializer under the element
    /// PMExtension. Scalar properties map to attributes. Each list maps to a wrapper element whose
    /// children use the XmlArrayItem name. A list whose wrapper element is absent stays null after
    /// FromXml, so readers check for null before iterating.
    /// </summary>
    [DataContract]
    [Serializable]
    [XmlRoot(ElementName = "PMExtension")]
    public class PmExtension
    {
        /// <summary>
        /// Built once per type and shared by FromXml and ToXml, because creating an XmlSerializer
        /// for a type is costly.
        /// </summary>
        [XmlIgnore]
        static private XmlSerializer _serializer = new XmlSerializer(typeof(PmExtension));

        /// <summary>
        /// Parses a complete XML string into a PmExtension; any parse or mapping error propagates
        /// to the caller as an exception, since nothing is caught here.
        /// </summary>
        static public PmExtension FromXml(string strXml)
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)))
            {
                // With Prohibit, a DOCTYPE in the input makes the reader throw an XmlException, so
                // no DTD or entity declaration is processed; it must be set before Deserialize
                // starts reading.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                return _serializer.Deserialize(reader) as PmExtension;
            }
        }

        /// <summary>
        /// Serializes this object to an indented XML string. The writer's own declaration is
        /// suppressed and a fixed utf-16 declaration is written first, because a writer targeting a
        /// StringBuilder does not apply the Encoding setting; the result is an ordinary .NET
        /// string.
        /// </summary>
        public string ToXml()
        {
            StringBuilder output = new StringBuilder();
            output.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");

            XmlWriterSettings xws =
                new XmlWriterSettings { Indent = true, Encoding = Encoding.Unicode, OmitXmlDeclaration = true };

            // Disposing the writer flushes it, so the StringBuilder holds the full document only
            // after the using block ends; reading output inside the block could give a truncated
            // string.
            using (var wrt = XmlWriter.Create(output, xws))
            {
                _serializer.Serialize(wrt, this);
            }
            return output.ToString();
        }

        [DataMember]
        [XmlAttribute("ID")]
        public string Id { get; set; }

        /// <summary>
        /// Boolean attributes are read as xs:boolean, so only true, false, 1 or 0 are accepted; a
        /// missing attribute leaves the property false.
        /// </summary>
        [DataMember]
        [XmlAttribute("HasRemoteCommands")]
        public bool HasRemoteCommands { get; set; }

        [DataMember]
        [XmlAttribute("NoTrial")]
        public bool NoTrial { get; set; }

        /// <summary>
        /// GroupSettings and Licensing are single child elements; each stays null when its element
        /// is absent, and ToXml leaves out a null one.
        /// </summary>
        [DataMember]
        [XmlElement("GroupSettings")]
        public GroupSettings GroupSettingsDefinition { get; set; }

        [DataMember]
        [XmlElement("Licensing")]
        public LicensingInfo Licensing { get; set; }

        /// <summary>
        /// Unlike most attributes here, version, name and description are lowercase; XML names are
        /// case sensitive, so input spelled Version or Name leaves these properties null.
        /// </summary>
        [DataMember]
        [XmlAttribute("version")]
        public string Version { get; set; }
        [DataMember]
        [XmlAttribute("IsEnabled")]
        public bool IsEnabled { get; set; }
        [DataMember]
        [XmlAttribute("CanBeDisabled")]
        public bool CanBeDisabled { get; set; }
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }
        [DataMember]
        [XmlAttribute("description")]
        public string Description { get; set; }

        [DataMember]
        [XmlArray("PoShModuleReferences")]
        [XmlArrayItem("PoShModule")]
        public List<PoShModule> Modules { get; set; }

        [DataMember]
        [XmlArray("SystemRequirements")]
        [XmlArrayItem("SystemRequirement")]
        public List<SystemRequirement> SystemRequirements { get; set; }

        [DataMember]
        [XmlArray("DeprecatedRules")]
        [XmlArrayItem("DeprecatedRule")]
        public List<DeprecatedRule> DeprecatedRules { get; set; }

        [DataMember]
        [XmlArray("CustomMigrationScripts")]
        [XmlArrayItem("CustomMigrationScript")]
        public List<PoShScript> CustomMigrationScripts { get; set; }

        [DataMember]
        [XmlElement("Requirements")]
        public PoRequirements Requirements { get; set; }

        [DataMember]
        [XmlArray("PoShCommands")]
        [XmlArrayItem("PoShCommand")]
        public List<PoShCommand> Commands { get; set; }

        /// <summary>
        /// Queries, Actions, PrePostActions, PreActions, PostActions and QueriesForMembershipRules
        /// all use the child name PoShCommandRef; only the wrapper element decides which list an
        /// item lands in.
        /// </summary>
        [DataMember]
        [XmlArray("Queries")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> Queries { get; set; }

        [DataMember]
        [XmlArray("Actions")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> Actions { get; set; }

        [DataMember]
        [XmlArray("PrePostActions")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> PrePostActions { get; set; }

        [DataMember]
        [XmlArray("PreActions")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> PreActions { get; set; }

        [DataMember]
        [XmlArray("PostActions")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> PostActions { get; set; }

        [DataMember]
        [XmlArray("QueriesForMembershipRules")]
        [XmlArrayItem("PoShCommandRef")]
        public List<PoShCommandRef> QueriesForMembershipRules { get; set; }

        [DataMember]
        [XmlArray("PoShVirtualMembers")]
        [XmlArrayItem("PoShVirtualMember")]
        public List<PoShVirtualMember> VirtualMembers { get; set; }

        [DataMember]
        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<PoShSetting> Settings { get; set; }

        [DataMember]
        [XmlArray("PoShScripts")]
        [XmlArrayItem("PoShScript")]
        public List<PoShScript> Scripts { get; set; }

        [DataMember]
        [XmlArray("Events")]
        [XmlArrayItem("Event")]
        public List<PoShEvent> Events { get; set; }

        [DataMember]
        [XmlArray("BusinessRules")]
        [XmlArrayItem("PolicyRule")]
        public List<PSQueryPolicyRule> BusinessRules { get; set; }


        [DataMember]
        [XmlArray("ObjectPickerCommands")]
        [XmlArrayItem("PickerCommand")]
        public List<PickerAvaliableCommands> ObjectPickerCommands { get; set; }



        [DataMember]
        [XmlArray("QueryNodeCommands")]
        [XmlArrayItem("QueryNodeCommand")]
        public List<QueryNodeCommands> QueryNodeCommands { get; set; }


        [DataMember]
        [XmlArray("SharedPossibleValues")]
        [XmlArrayItem("SharedPossibleValue")]
        public List<SharedPossibleValue> SharedPossibleValues { get; set; }

        [DataMember]
        [XmlArray("FormDefinitions")]
        [XmlArrayItem("FormDefinition")]
        public List<FormDefinition> FormDefinitions { get; set; }

        [DataMember]
        [XmlArray("IntialWizardConfigurations")]
        [XmlArrayItem("IntialWizardConfiguration")]
        public List<IntialWizardConfiguration> IntialWizardConfigurations { get; set; }

        [DataMember]
        [XmlArray("PredefinedAdminUnits")]
        [XmlArrayItem("PredefinedAdminUnit")]
        public List<PredefinedAdminUnit> PredefinedAdminUnits { get; set; }

        [DataMember]
        [XmlArray("AdminUnitConfigurations")]
        [XmlArrayItem("AdminUnitConfiguration")]
        public List<AdminUnitConfiguration> AdminUnitConfigurations { get; set; }
    }
    #endregion
    #region PoShVirtual member
    /// <summary>
    /// With no members, each PoShVirtualMember element deserializes to an empty instance, and any
    /// content inside it is skipped rather than causing an error.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PoShVirtualMember
    {
    }
    #endregion
    #region PoShSetting
    /// <summary>
    /// One setting entry. Most properties map to attributes. PossibleValues and
    /// SharedPossibleValues carry no Xml attribute, so XmlSerializer writes each of them as an
    /// element named after the property, with one string child per item.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PoShSetting
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public PoShSetting Copy()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        [XmlAttribute("ID")]
        public string Id { get; set; }
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }
        [DataMember]
        [XmlAttribute("syntax")]
        public string Syntax { get; set; }
        [DataMember]
        [XmlAttribute("default")]
        public string Default { get; set; }
        [DataMember]
        [XmlAttribute("mandatory")]
        public bool Mandatory { get; set; }


        [DataMember]
        [XmlAttribute("ValuePicker")]
        public string ValuePicker { get; set; }

        [DataMember]
        [XmlAttribute("ValuePickerOptions")]
        public string ValuePickerOptions { get; set; }


        [DataMember]
        [XmlAttribute("AltValuePicker")]
        public string AltValuePicker { get; set; }

        [DataMember]
        [XmlAttribute("AltValuePickerOptions")]
        public string AltValuePickerOptions { get; set; }




        [DataMember]
        [XmlAttribute("render")]
        public string Render { get; set; }

        [DataMember]
        public List<string> PossibleValues { get; set; }

        [DataMember]
        public List<string> SharedPossibleValues { get; set; }

        /// <summary>
        /// AdvPv items are written under PV elements inside ExtendedPossibleValues, kept apart from
        /// the plain string lists above.
        /// </summary>
        [DataMember]
        [XmlArray("ExtendedPossibleValues")]
        [XmlArrayItem("PV")]
        public List<AdvPv> ExtendedPossibleValues { get; set; }

        [DataMember]
        [XmlAttribute("selectAnyPV")]
        public bool SelectAnyPV { get; set; }

        [DataMember]
        [XmlAttribute("TopLabel")]
        public string TopLabel { get; set; }

        [DataMember]
        [XmlAttribute("BottomLabel")]
        public string BottomLabel { get; set; }

        [DataMember]
        [XmlAttribute("GroupName")]
        public string GroupName { get; set; }

        [DataMember]
        [XmlAttribute("IsGroupExpanded")]
        public bool IsGroupExpanded { get; set; }

        [DataMember]
        [XmlAttribute("ParentGroupName")]
        public string ParentGroupName { get; set; }

        /// <summary>
        /// Written as an attribute holding the enum member name; an attribute value matching no
        /// member of the enum makes deserialization throw.
        /// </summary>
        [DataMember]
        [XmlAttribute("SpecialFlags")]
        public SpecialSettingFlagsEnum SpecialFlags { get; set; }

        [DataMember]
        [XmlAttribute("IsAnonymized")]
        public bool IsAnonymized { get; set; }
    }


    /// <summary>
    /// Holds a subset of PoShSetting fields under its own attribute names; for example, Name and
    /// Mandatory are capitalized here but lowercase on PoShSetting. Mandatory and SelectAnyPV are
    /// tri-state: their XML form is a string attribute, so omitting the attribute reads back as
    /// null, which is distinct from false.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PoShSettingOverride
    {
        [DataMember]
        [XmlAttribute("ID")]
        public string Id { get; set; }
        [DataMember]
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [DataMember]
        [XmlAttribute("BottomLabel")]
        public string BottomLabel { get; set; }


        [DataMember]
        [XmlAttribute("ValuePicker")]
        public string ValuePicker { get; set; }

        [DataMember]
        [XmlAttribute("ValuePickerOptions")]
        public string ValuePickerOptions { get; set; }

        [DataMember]
        [XmlAttribute("AltValuePicker")]
        public string AltValuePicker { get; set; }


        [DataMember]
        [XmlAttribute("GroupName")]
        public string GroupName { get; set; }



        [DataMember]
        [XmlAttribute("AltValuePickerOptions")]
        public string AltValuePickerOptions { get; set; }

        [DataMember]
        public List<string> SharedPossibleValues { get; set; }

        [DataMember]
        [XmlArray("ExtendedPossibleValues")]
        [XmlArrayItem("PV")]
        public List<AdvPv> ExtendedPossibleValues { get; set; }

        [DataMember]
        [XmlAttribute("ReplacePossibleValues")]
        public bool ReplacePossibleValues { get; set; }


        [DataMember]
        [XmlAttribute("ReplaceSharedPossibleValues")]
        public bool ReplaceSharedPossibleValues { get; set; }


        /// <summary>
        /// Raw attribute text behind Mandatory; the bool? property below parses and formats it.
        /// </summary>
        [DataMember]
        [XmlAttribute("Mandatory")]
        public string MandatoryTmp { get; set; }


        [DataMember]
        [XmlAttribute("SelectAnyPV")]
        public string SelectAnyPVTmp { get; set; }

        /// <summary>
        /// Null when MandatoryTmp is null, empty or whitespace; otherwise true whenever the text
        /// contains true in any letter case, anywhere. For example, True and TRUE give true, untrue
        /// also gives true because it contains the substring, and false, 0 or yes give false.
        /// </summary>
        [IgnoreDataMember]
        public bool? Mandatory
        {
            get
            {
                if (string.IsNullOrWhiteSpace(MandatoryTmp)) return null;
                return MandatoryTmp.IndexOf("true", System.StringComparison.OrdinalIgnoreCase) != -1 ? true : false;
            }
            set
            {
                // Assigning null clears the raw string, so the attribute is left out of the XML on
                // the next write.
                if (!value.HasValue)
                {
                    MandatoryTmp = null;
                    return;
                }

                // bool.ToString yields True or False, which the getter reads back as true and
                // false respectively.
                MandatoryTmp = value.ToString();
            }
        }

        /// <summary>
        /// Same parsing and formatting rules as Mandatory, applied to SelectAnyPVTmp.
        /// </summary>
        [IgnoreDataMember]
        public bool? SelectAnyPV
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SelectAnyPVTmp)) return null;
                return SelectAnyPVTmp.IndexOf("true", System.StringComparison.OrdinalIgnoreCase) != -1 ? true : false;
            }
            set
            {
                if (!value.HasValue)
                {
                    SelectAnyPVTmp = null;
                    return;
                }

                SelectAnyPVTmp = value.ToString();
            }
        }
    }
    #endregion
    #region PoShScript
    [Serializable]
    [DataContract]
    public class PoShScript
    {
        /// <summary>
        /// XmlText makes the script the element's text content rather than a child element; the
        /// serializer escapes characters such as &lt; and &amp; on write and restores them on read.
        /// </summary>
        [DataMember]
        [XmlText()]
        public string ScriptText { get; set; }
    }
    #endregion
    #region PoShEvent
    [Serializable]
    [DataContract]
    public class PoShEvent
    {
    }
    #endregion

    #region ServiceAdoptionValues
    /// <summary>
    /// Root element ServiceAdoptionValues holding twenty-one string lists with no Xml attributes.
    /// Each list is written as an element named after its property with string children, and a null
    /// list is left out.
    /// </summary>
    [DataContract]
    [Serializable]
    [XmlRoot(ElementName = "ServiceAdoptionValues")]
    public class ServiceAdoptionValues
    {
        [XmlIgnore]
        static private XmlSerializer _serializer = new XmlSerializer(typeof(ServiceAdoptionValues));

        /// <summary>
        /// Same parsing path as PmExtension.FromXml: DTDs are prohibited and every error propagates
        /// to the caller.
        /// </summary>
        static public ServiceAdoptionValues FromXml(string strXml)
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)))
            {
                reader.DtdProcessing = DtdProcessing.Prohibit;
                return _serializer.Deserialize(reader) as ServiceAdoptionValues;
            }
        }

        /// <summary>
        /// Same output format as PmExtension.ToXml: a fixed utf-16 declaration line followed by the
        /// indented element.
        /// </summary>
        public string ToXml()
        {
            StringBuilder output = new StringBuilder();
            output.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");

            XmlWriterSettings xws =
                new XmlWriterSettings { Indent = true, Encoding = Encoding.Unicode, OmitXmlDeclaration = true };

            using (var wrt = XmlWriter.Create(output, xws))
            {
                _serializer.Serialize(wrt, this);
            }
            return output.ToString();
        }



        [DataMember]
        public List<string> Office { get; set; }
        [DataMember]
        public List<string> City { get; set; }
        [DataMember]
        public List<string> Country { get; set; }
        [DataMember]
        public List<string> Domain { get; set; }
        [DataMember]
        public List<string> Department { get; set; }
        [DataMember]
        public List<string> Company { get; set; }
        [DataMember]
        public List<string> E1 { get; set; }
        [DataMember]
        public List<string> E2 { get; set; }
        [DataMember]
        public List<string> E3 { get; set; }
        [DataMember]
        public List<string> E4 { get; set; }
        [DataMember]
        public List<string> E5 { get; set; }
        [DataMember]
        public List<string> E6 { get; set; }
        [DataMember]
        public List<string> E7 { get; set; }
        [DataMember]
        public List<string> E8 { get; set; }
        [DataMember]
        public List<string> E9 { get; set; }
        [DataMember]
        public List<string> E10 { get; set; }
        [DataMember]
        public List<string> E11 { get; set; }
        [DataMember]
        public List<string> E12 { get; set; }
        [DataMember]
        public List<string> E13 { get; set; }
        [DataMember]
        public List<string> E14 { get; set; }
        [DataMember]
        public List<string> E15 { get; set; }
    }



    #endregion


    #region EnumeratedADObject
    /// <summary>
    /// Flat record; ObjectGuid is a non-nullable Guid, so an unset value is Guid.Empty rather than
    /// null, while the string members default to null.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class EnumeratedADObject
    {
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string ObjectClass { get; set; }
        [DataMember] public string Dn { get; set; }
        [DataMember] public System.Guid ObjectGuid { get; set; }
        [DataMember] public string Tag { get; set; }
        [DataMember] public string Flag { get; set; }

    }
    #endregion

    #region DConGridRecord
    /// <summary>
    /// Flat record of strings plus the IsGlobalCatalog flag; addresses are held as plain strings,
    /// and nothing here checks their format.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class DCGridRecord
    {

        [DataMember]
        public string Fqdn { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool IsGlobalCatalog { get; set; }

        [DataMember]
        public string IPv4Address { get; set; }

        [DataMember]
        public string IPv6Address { get; set; }

        [DataMember]
        public string Site { get; set; }

        [DataMember]
        public string OperatingSystem { get; set; }

        [DataMember]
        public string OperatingSystemVersion { get; set; }
    }
    #endregion


    /// <summary>
    /// CollectedAt is a non-nullable DateTime and defaults to DateTime.MinValue when unset, while
    /// SuccessCollectedAt can be null. The numbered DataR and DataI members pair an optional double
    /// with an optional long in four slots, each null when not set.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class CollectionInfo
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public long Status { get; set; }

        [DataMember]
        public string LastError { get; set; }

        [DataMember]
        public string CollectedBy { get; set; }

        [DataMember]
        public DateTime CollectedAt { get; set; }

        [DataMember]
        public DateTime? SuccessCollectedAt { get; set; }
        [DataMember]
        public double? DataR1 { get; set; }
        [DataMember]
        public long? DataI1 { get; set; }

        [DataMember]
        public double? DataR2 { get; set; }
        [DataMember]
        public long? DataI2 { get; set; }

        [DataMember]
        public double? DataR3 { get; set; }
        [DataMember]
        public long? DataI3 { get; set; }

        [DataMember]
        public double? DataR4 { get; set; }
        [DataMember]
        public long? DataI4 { get; set; }

    }

    /// <summary>
    /// Has no DataContract or Xml attributes, so XmlSerializer maps each public read/write property
    /// to an element of the same name, including the nested OnPremAuthInfo and the GroupsObjects
    /// list.
    /// </summary>
    [Serializable()]
    public class O365AuthInfo
    {
        /// <summary>
        /// Serialized like any other property; FromSecureXml throws unless the parsed value equals
        /// Guid.Empty.
        /// </summary>
        public Guid Empty { get; set; }

        public Guid ObjectId { get; set; }

        public List<Guid> GroupsObjects { get; set; }

        public string Upn { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public OnPremAuthInfo OnPremAuthInfo { get; set; }


       private  static XmlSerializer _serializer = new XmlSerializer(typeof(O365AuthInfo));
        /// <summary>
        /// Unlike the other ToXml methods, the fixed declaration line here names utf-8, though the
        /// returned text is still a .NET string built in the StringBuilder.
        /// </summary>
        public string ToXml()
        {
            StringBuilder output = new StringBuilder();
            output.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");

            XmlWriterSettings xws =
                new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };

            using (var wrt = XmlWriter.Create(output, xws))
            {
                _serializer.Serialize(wrt, this);
            }
            return output.ToString();
        }


        /// <summary>
        /// Any failure while parsing, including malformed XML, a DOCTYPE rejected by Prohibit or a
        /// null input, is caught and turned into a null return, so callers test the result instead
        /// of catching.
        /// </summary>
        public static O365AuthInfo FromXml(string xml)
        {
            try
            {

                using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    return (O365AuthInfo)_serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }

        }





        /// <summary>
        /// Builds the XML through ToXml and hands it to DiffieHellman.EcDiffieHellman, returning
        /// that method's string as is; FromSecureXml is the matching reader.
        /// </summary>
        public string ToSecureXml()
        {
            return DiffieHellman.EcDiffieHellman(ToXml());
        }

        /// <summary>
        /// Runs the input through DiffieHellman.DcDiffieHellman, then parses the result with
        /// FromXml; an exception from DcDiffieHellman propagates, while parse errors inside FromXml
        /// come back as null.
        /// </summary>
        public static O365AuthInfo FromSecureXml(string xml)
        {
            var packet = DiffieHellman.DcDiffieHellman(xml);
            var info = O365AuthInfo.FromXml(packet);
            // A parsed object whose Empty property holds anything other than Guid.Empty is
            // rejected with a bare Exception.
            if (info.Empty != Guid.Empty) throw new Exception();
            return info;


        }
    }
}
