/*
 * Shared data-contract types describe what a role may access and how attribute policies are laid
 * out, alongside a few small helpers. The helpers test an extension ID against a case-insensitive
 * list, pick a rule's template ID with a fallback to its own ID, and report whether an extension
 * carries membership-rule queries. RoleData and AttributePolicyHolder each give a deep copy
 * through the data contract and an XML round trip through one static XmlSerializer per type. ToXml
 * writes the declaration itself, and FromXml parses with DTDs prohibited. AttributePolicyHolder
 * nests sections, which hold definitions, which hold per-property info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    public static class ExtensionHelpers
    {
        /// <summary>
        /// Matched by IsGenericExtension without regard to case, so "pm.ext.utils" counts as
        /// generic just as "PM.Ext.Utils" does.
        /// </summary>
        public static string[] GenericExtensions = { "PM.Ext.Utils" };

        public static bool IsGenericExtension(string extID)
        {
            return GenericExtensions.Contains(extID, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns rule template ID if available. If rule template ID is not available, then rule id is returned.
        /// </summary>
        public static Guid GetTemplateRuleId(this PSQueryPolicyRule rule)
        {
            // Guid.Empty marks a rule that has no source template, so such a rule answers with its
            // own RuleId.
            if (rule.SourceTemplateRuleId != Guid.Empty)
                return rule.SourceTemplateRuleId;
            return rule.RuleId;
        }

        public static bool IsExtensionSupportsDG(this PmExtension extension)
        {
            // Either null yields a null int, and null compared with 0 is false, so a null
            // extension, a null list and an empty list all give false.
            return extension?.QueriesForMembershipRules?.Count > 0;
        }
    }

    [Serializable]
    [DataContract]
    public class UserResourcesAccessList
    {
        [DataMember]
        public RoleTypeEnum RoleType { get; set; }

        [DataMember]
        public List<string> AllowedExtensions { get; set; }

        /// <summary>
        /// Allowed Rule Ids.
        /// </summary>
        [DataMember]
        public List<Guid> AllowedRules { get; set; }

        // Per rule RulesRestrcitions
        [DataMember]
        public Dictionary<Guid, RulesRestrcitions> AllowedRulesRestrcitions { get; set; }
    }

    [Serializable]
    [DataContract]
    public class RoleData
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public RoleData Copy()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        public Guid RoleId { get; set; }

        [DataMember]
        public RoleTypeEnum RoleType { get; set; }

        [DataMember]
        public string RoleName { get; set; }

        [DataMember]
        public string RoleDescription { get; set; }

        [DataMember]
        public List<RoleDefinition> RoleDefinition { get; set; }
        
        /// <summary>
        /// Built once when the type is first used and shared by ToXml and FromXml. XmlSerializer
        /// ignores the DataMember attributes and works on the public read/write properties.
        /// </summary>
        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(RoleData));

        public string ToXml()
        {
            var sb = new System.Text.StringBuilder();
            // A writer over a StringBuilder reports UTF-16 whatever Encoding says, so the UTF-8
            // declaration is written here by hand and the writer's own is switched off.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlr = new System.Xml.XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };
            // Disposing the writer flushes it, so sb is read only after the using block ends.
            using (var xw = System.Xml.XmlWriter.Create(sb, xmlr))
            {
                _serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }

        public static RoleData FromXml(string xml)
        {
            using (var xr = new System.Xml.XmlTextReader(new System.IO.StringReader(xml)))
            {
                // Any input with a DOCTYPE makes the read throw instead of being processed.
                xr.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                // With no resolver, no external entity or schema is fetched while parsing.
                xr.XmlResolver = null;
                // The cast holds because the serializer was built for RoleData; XML whose root
                // does not match makes Deserialize throw.
                return (RoleData)_serializer.Deserialize(xr);
            }
        }
    }

    [Serializable]
    [DataContract]
    public class AttributePolicyHolder
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public AttributePolicyHolder Copy()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        public List<AttributePolicySectionData> AttributePolies { get; set; }

        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(AttributePolicyHolder));

        /// <summary>
        /// withIdent false puts the body on one line, but the hand-written declaration is still
        /// followed by a line break.
        /// </summary>
        public string ToXml(bool withIdent = true)
        {
            var sb = new System.Text.StringBuilder();
            
            // Same hand-written UTF-8 declaration as RoleData.ToXml, for the same StringBuilder
            // reason.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlr = new System.Xml.XmlWriterSettings() { Indent = withIdent, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };
            using (var xw = System.Xml.XmlWriter.Create(sb, xmlr))
            {
                _serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }

        public static AttributePolicyHolder FromXml(string xml)
        {
            using (var xr = new System.Xml.XmlTextReader(new System.IO.StringReader(xml)))
            {
                // Parsed under the same rules as RoleData.FromXml: no DTD and no external
                // resolution.
                xr.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                xr.XmlResolver = null;
                return (AttributePolicyHolder)_serializer.Deserialize(xr);
            }
        }
    }


    [Serializable]
    [DataContract]
    public class AttributePolicySectionData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsDisabled { get; set; }

        [DataMember]
        public bool UseTrusteesRule { get; set; }

        [DataMember]
        public GroupMembershipRule TrusteesRule { get; set; }


        [DataMember]
        public List<AttributePolicyDefinition> AttributePolicyDefinition { get; set; }
    }


    [Serializable]
    [DataContract]
    public class AttributePolicyDefinition
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public bool IsDisabled { get; set; }

        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public bool AllAdminUnits { get; set; }

        /// <summary>
        /// Like WebQueries and Actions, this list sits beside an All flag of the same name; both
        /// are serialized on their own, and nothing here keeps them consistent.
        /// </summary>
        [DataMember]
        public List<string> AdminUnit { get; set; }

        [DataMember]
        public bool AllWebQueries { get; set; }

        [DataMember]
        public List<Guid> WebQueries { get; set; }

        [DataMember]
        public bool AllActions { get; set; }

        [DataMember]
        public List<Guid> Actions { get; set; }

        [DataMember]
        public List<AttributePolicyInfo> AttributesInfo { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AttributePolicyInfo
    {
        [DataMember]
        public string PropertyId { get; set; }

        [DataMember]
        public AttributePolicyDetails PolicyDetails { get; set; }

        [DataMember]
        public AttributeSecurityDetails AttributeSecurity { get; set; }
    }
}
