using System.Xml.Serialization;

namespace Cyverex.Graph.PowerShell.Configuration
{
    /// <summary>
    /// One sourceType to targetType pair read from XML attributes of the configuration.
    /// </summary>
    public sealed class EntityMappingEntry
    {
        /// <summary>
        /// Gets or sets the source entity type name.
        /// </summary>
        [XmlAttribute("sourceType")]
        public string SourceType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the target entity type name.
        /// </summary>
        [XmlAttribute("targetType")]
        public string TargetType
        {
            get;
            set;
        }
    }
}
