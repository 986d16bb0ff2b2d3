/*
 * Holds serializable data contracts that describe PowerShell commands and their parameters, forms,
 * admin units, deprecated rules and system requirements. Each class carries two sets of markings:
 * DataContract and DataMember for WCF transfer, and Xml attributes that map properties to XML
 * attribute, element or array names for XmlSerializer. Only FormDefinition has behaviour: ToXml
 * turns a form and its three PoShSetting lists into an indented UTF-16 XML string. Properties
 * without a DataMember mark are left out of DataContractSerializer output, and XmlSerializer omits
 * string attributes whose value is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Net.NetworkInformation;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.IO;
using System.Xml; 
using System.Xml.Serialization; 

using Cyverex.PolicyManager.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Names a command by its XML name attribute and carries the field names and preview column
    /// list as plain strings; nothing here checks them against real output.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PoShCommandRef
    {
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }

        [DataMember]
        [XmlAttribute("IdField")]
        public string IdField { get; set; }

        [DataMember]
        [XmlAttribute("DisplayNameField")]
        public string DisplayNameField { get; set; }

        [DataMember]
        [XmlAttribute("PreviewColumns")]
        public string PreviewColumns { get; set; }         // Columns to show in preview
    }

    [Serializable]
    [DataContract]
    public class SharedPossibleValue
    {
        /// <summary>
        /// The XML attribute is "Id", but the property is SharedId, so renaming either side breaks
        /// reading of existing XML.
        /// </summary>
        [DataMember]
        [XmlAttribute("Id")]
        public string SharedId { get; set; }

        [DataMember]
        [XmlArray("ExtendedPossibleValues")]
        [XmlArrayItem("PV")]
        public List<AdvPv> ExtendedPossibleValues { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FormDefinition
    {
        /// <summary>
        /// Written as attribute "Id" on the FormDefinition element.
        /// </summary>
        [DataMember]
        [XmlAttribute("Id")]
        public string FormId { get; set; }

        /// <summary>
        /// Each of the three lists is wrapped in its own element with "Setting" items, so the same
        /// PoShSetting type is told apart only by the wrapper name.
        /// </summary>
        [DataMember]
        [XmlArray("QueryVariables")]
        [XmlArrayItem("Setting")]
        public List<PoShSetting> QueryVariables { get; set; }
 
        [DataMember]
        [XmlArray("ActionVariables")]
        [XmlArrayItem("Setting")]
        public List<PoShSetting> ActionVariables { get; set; }

        [DataMember]
        [XmlArray("OutputVariables")]
        [XmlArrayItem("Setting")]
        public List<PoShSetting> OutputVariables { get; set; }

        /// <summary>
        /// Serializes this form with XmlSerializer into a string that begins with a UTF-16
        /// declaration line, followed by indented XML.
        /// </summary>
        public string ToXml()
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(FormDefinition));
            StringBuilder xmlStringBuilder = new StringBuilder();
            // The declaration is written by hand because the writer is set to omit its own;
            // keeping both would put two declarations in the output.
            xmlStringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            // When the target is a StringBuilder, XmlWriter ignores the Encoding setting, because
            // the text stays a UTF-16 .NET string; this is why the hand-written declaration says
            // utf-16.
            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.Unicode, OmitXmlDeclaration = true }; // Create a setting with indent.
            // Disposing the writer flushes the buffered XML into the builder, so the builder must
            // only be read after this block ends.
            using (var writer = XmlWriter.Create(xmlStringBuilder, settings)) // Pass this setting to XmlWriter.
            {
                xmlSerializer.Serialize(writer, this);
            }
            return xmlStringBuilder.ToString();
        }
    }

    [Serializable]
    [DataContract]
    public class IntialWizardConfiguration
    {
        [DataMember]
        public Guid RuleId { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Properties { get; set; }

    }

    [Serializable]
    [DataContract]
    public class RefFormProperty
    {
        [DataMember]
        [XmlAttribute("PropertyId")]
        public string PropertyId { get; set; }

        /// <summary>
        /// Setting is a child element; the other members are attributes on RefFormProperty.
        /// </summary>
        [DataMember]
        [XmlElement("Setting")]
        public PoShSetting Setting { get; set; }

        [DataMember]
        [XmlAttribute("InitValue")]
        public string InitValue { get; set; }

        [DataMember]
        [XmlAttribute("WizardInitValue")]
        public string WizardInitValue { get; set; }

        /// <summary>
        /// Three separate init values are kept: plain, wizard, and wizard-on-upgrade, each optional
        /// and dropped from XML when null.
        /// </summary>
        [DataMember]
        [XmlAttribute("WizardInitValueOnUpgrade")]
        public string WizardInitValueOnUpgrade { get; set; }         // Init value on upgrade
    }
    
    [Serializable]
    [DataContract]
    public class AdminUnitConfiguration
    {
        /// <summary>
        /// XML attribute "Id" maps to RefFormsId, so the XML name and property name differ.
        /// </summary>
        [DataMember]
        [XmlAttribute("Id")]
        public string RefFormsId { get; set; }

        [DataMember]
        [XmlArray("RefFormProperties")]
        [XmlArrayItem("RefFormProperty")]
        public List<RefFormProperty> RefFormProperties { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AdvPv
    {
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }

        [DataMember]
        [XmlText()]
        public string Value { get; set; }

        /// <summary>
        /// Returns only Value, so text display shows the value rather than Name, and a missing
        /// value gives null.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }

    [Serializable]
    [DataContract]
    public class PoShParameter
    {
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }

        [DataMember]
        [XmlAttribute("label")]
        public string Label { get; set; }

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
        [XmlAttribute("default")]
        public string Default { get; set; }

        /// <summary>
        /// Bool attributes have no default marker, so XmlSerializer always writes them as "true" or
        /// "false", even when false.
        /// </summary>
        [DataMember]
        [XmlAttribute("hidden")]
        public bool Hidden { get; set; }

        [DataMember]
        [XmlAttribute("disabled")]
        public bool Disabled { get; set; }

        [DataMember]
        [XmlAttribute("tooltip")]
        public string ToolTip { get; set; }

        [DataMember]
        [XmlAttribute("selectAnyPV")]
        public bool SelectAnyPV { get; set; }

        /// <summary>
        /// Has no Xml mapping, so XmlSerializer uses its defaults: an element named PossibleValues
        /// holding one string element per item.
        /// </summary>
        [DataMember]
        public List<string> PossibleValues { get; set; }

        /// <summary>
        /// Serialized like SharedPossibleValue.ExtendedPossibleValues, as PV items under an
        /// ExtendedPossibleValues element.
        /// </summary>
        [DataMember]
        [XmlArray("ExtendedPossibleValues")]
        [XmlArrayItem("PV")]
        public List<AdvPv> ExtendedPossibleValues { get; set; }

        // This value is just for the UI
        [DataMember]
        [XmlAttribute("TopLabel")]
        public string TopLabel { get; set; }

        // This value is just for the UI
        [DataMember]
        [XmlAttribute("BottomLabel")]
        public string BottomLabel { get; set; }

        // Parameters in PoSh can be grouped - so just for the UI
        [DataMember]
        [XmlAttribute("GroupName")]
        public string GroupName { get; set; }

        // Parameters in PoSh can be grouped - so just for the UI
        [DataMember]
        [XmlAttribute("IsGroupExpanded")]
        public bool IsGroupExpanded { get; set; }

        /// <summary>
        /// Syntax and ParentGroupName are optional attributes, left out of the XML when null.
        /// </summary>
        [DataMember]
        [XmlAttribute("syntax")]
        public string Syntax { get; set; }

        [DataMember]
        [XmlAttribute("ParentGroupName")]
        public string ParentGroupName { get; set; }
    }

    [Serializable]
    [DataContract]
    public class PoShCommand
    {
        /// <summary>
        /// Written as attribute "ID" in upper case, unlike the "Id" used by the other classes.
        /// </summary>
        [DataMember]
        [XmlAttribute("ID")]
        public string Id { get; set; }

        [DataMember]
        [XmlAttribute("module")]
        public string ModuleName { get; set; }

        [DataMember]
        [XmlAttribute("command")]
        public string Command { get; set; }

        [DataMember]
        [XmlAttribute("label")]
        public string Label { get; set; }

        [DataMember]
        [XmlAttribute("HideFromAddList")]
        public bool HideFromAddList { get; set; }

        [DataMember]
        [XmlArray("PoShParameters")]
        [XmlArrayItem("PoShParameter")]
        public List<PoShParameter> Parameters { get; set; }

        /// <summary>
        /// General and more-options lists both use PoShParameterRef items and differ only in their
        /// wrapper element names.
        /// </summary>
        [DataMember]
        [XmlArray("PoShGeneralParameters")]
        [XmlArrayItem("PoShParameterRef")]
        public List<PoShParameterRef> GeneralParameters { get; set; }

        [DataMember]
        [XmlArray("PoShMoreOptionsParameters")]
        [XmlArrayItem("PoShParameterRef")]
        public List<PoShParameterRef> MoreOptionsParameters { get; set; }

        [DataMember]
        [XmlAttribute("tooltip")]
        public string ToolTip { get; set; }

        /// <summary>
        /// Description is a child element rather than an attribute.
        /// </summary>
        [DataMember]
        [XmlElement("Description")]
        public string Description { get; set; }

        [DataMember]
        [XmlAttribute("EnabledInFreeWareMode")]
        public bool EnabledInFreeWareMode { get; set; }
    }

    [Serializable]
    [DataContract]
    public class PoRequirements
    {
        /// <summary>
        /// Holds a single optional attribute as a string; nothing here parses or compares it.
        /// </summary>
        [DataMember]
        [XmlAttribute("PMmin")]
        public string PMmin { get; set; }
    }

    [Serializable]
    [DataContract]
    public class LicensingInfo
    {
        /// <summary>
        /// Mode is kept as a free string, not an enum.
        /// </summary>
        [DataMember]
        [XmlAttribute("mode")]
        public string Mode { get; set; }
    }

    [Serializable]
    [DataContract]
    public class PoShModule
    {
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }                // Powershell module name.
    }

    [System.SerializableAttribute()]
    [DataContract]
    public class DeprecatedRule
    {
        /// <summary>
        /// Guid properties are written as their string form in XML attributes.
        /// </summary>
        [DataMember]
        [XmlAttribute("RuleId")]
        public System.Guid RuleId { get; set; }

        [DataMember]
        [XmlAttribute("MigrationRuleId")]
        public System.Guid MigrationRuleId { get; set; }

        [DataMember]
        [XmlAttribute("Eol")]
        public string Eol { get; set; }

        [DataMember]
        [XmlAttribute("DeprecatedVersion")]
        public string DeprecatedVersion { get; set; }

        [DataMember]
        [XmlAttribute("Tips")]
        public string Tips { get; set; }

        [DataMember]
        [XmlAttribute("Tag")]
        public string Tag { get; set; }

        /// <summary>
        /// Optional; left out of the XML when null.
        /// </summary>
        [DataMember]
        [XmlAttribute("CustomMigrationName")]
        public string CustomMigrationName { get; set; }      // If rule migration differs from the standard
    }

    [System.SerializableAttribute()]
    [DataContract]
    public class SystemRequirement
    {
        [DataMember]
        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }

        [DataMember]
        [XmlAttribute("ModuleName")]
        public string ModuleName { get; set; }

        [DataMember]
        [XmlAttribute("MsiId")]
        public string MsiId { get; set; }

        /// <summary>
        /// Enum attributes are written by member name; XmlSerializer rejects names that are not
        /// members of the enum when reading.
        /// </summary>
        [DataMember]
        [XmlAttribute("RequirementType")]
        public RequirementTypeEnum RequirementType { get; set; }

        [DataMember]
        [XmlAttribute("RequirementCategory")]
        public RequirementCategoryEnum RequirementCategory { get; set; }

        [DataMember]
        [XmlAttribute("Condition")]
        public string Condition { get; set; }

        [DataMember]
        [XmlAttribute("MinVersion")]
        public string MinVersion { get; set; }

        /// <summary>
        /// URLs and install commands are plain strings; nothing here validates or runs them.
        /// </summary>
        [DataMember]
        [XmlAttribute("InstallUrl")]
        public string InstallUrl { get; set; }

        [DataMember]
        [XmlAttribute("UpdateUrl")]
        public string UpdateUrl { get; set; }

        [DataMember]
        [XmlAttribute("CommandInstall")]
        public string CommandInstall { get; set; }

        [DataMember]
        [XmlAttribute("CommandUpgrade")]
        public string CommandUpgrade { get; set; }
    }

    [System.SerializableAttribute()]
    [DataContract]
    public class PredefinedAdminUnit
    {
        [DataMember]
        [XmlAttribute("Id")]
        public System.Guid Id { get; set; }

        [DataMember]
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [DataMember]
        [XmlAttribute("Description")]
        public string Description { get; set; }

        [DataMember]
        [XmlAttribute("IsSpecial")]
        public bool IsSpecial { get; set; }

        [DataMember]
        [XmlAttribute("MainUpgradeRuleId")]
        public Guid MainUpgradeRuleId { get; set; }
    }
}
