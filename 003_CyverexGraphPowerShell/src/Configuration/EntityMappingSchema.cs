/*
 * Describes an XML document whose root carries a default type key attribute and holds a list of
 * mapping rule elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.Graph.PowerShell.Configuration
{
    [XmlRoot("EntityMappingSchema")]
    public sealed class EntityMappingSchema
    {
        [XmlAttribute("defaultTypeKey")]
        public string DefaultTypeKey { get; set; }

        /// <summary>
        /// This property has no setter, so the list starts empty with the object and is never null;
        /// each MappingRule element is added to it.
        /// </summary>
        [XmlElement("MappingRule")]
        public List<EntityMappingEntry> Entities
        {
            get
            {
                return _entities;
            }
        }

        private readonly List<EntityMappingEntry> _entities = new List<EntityMappingEntry>();
    }
}
