using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.Graph.Client.OData.Schema.Extensions
{
    /// <summary>
    /// A Microsoft Graph schema extension: its id, the types it extends and its properties. It is kept in the
    /// schema cache file as an "Extension" element.
    /// </summary>
    public sealed class MsGraphExtension
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }

        [XmlAttribute("status")]
        public string Status { get; set; }

        [XmlAttribute("owner")]
        public string Owner { get; set; }

        [XmlElement("TargetType")]
        public List<string> TargetTypes { get; set; } = new List<string>();

        [XmlElement("Property")]
        public List<MsGraphExtensionProperty> Properties { get; set; } = new List<MsGraphExtensionProperty>();

        /// <summary>
        /// Writes the same layout the XmlSerializer attributes above read back.
        /// </summary>
        public void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Extension");
            WriteAttribute(writer, "id", Id);
            WriteAttribute(writer, "description", Description);
            WriteAttribute(writer, "status", Status);
            WriteAttribute(writer, "owner", Owner);
            foreach (var targetType in TargetTypes)
            {
                writer.WriteElementString("TargetType", targetType);
            }

            foreach (var property in Properties)
            {
                writer.WriteStartElement("Property");
                WriteAttribute(writer, "name", property.Name);
                WriteAttribute(writer, "type", property.Type);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        private static void WriteAttribute(XmlWriter writer, string name, string value)
        {
            if (value != null)
            {
                writer.WriteAttributeString(name, value);
            }
        }
    }

    public sealed class MsGraphExtensionProperty
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// A directory (Azure AD) extension property registered by an application.
    /// </summary>
    public sealed class AADExtensionProperty
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DataType { get; set; }

        public bool IsSyncedFromOnPremises { get; set; }

        public List<string> TargetObjects { get; set; }
    }
}
