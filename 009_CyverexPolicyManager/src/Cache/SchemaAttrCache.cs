using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager
{
    /// <summary>An AD schema attribute as a rule's PowerShell session hands it to the host to cache.</summary>
    public class AttrInfo
    {
    }

    /// <summary>The cached schema attributes of one naming context.</summary>
    public class SchemaContextInfo
    {
        public DateTime LastUpdated { get; set; }
        public List<AttrInfo> Attrs { get; set; } = new List<AttrInfo>();
    }

    /// <summary>The schema attribute cache of every naming context, kept in one record of the cache table.</summary>
    public class SchemaAttrCache
    {
        public SerializableDictionary<string, SchemaContextInfo> ContextToADAttrbuteSchema { get; set; }

        public static SchemaAttrCache FromXml(string strXml)
        {
            return XmlRecord.FromXml<SchemaAttrCache>(strXml);
        }

        public string ToXml()
        {
            return XmlRecord.ToXml(this);
        }
    }
}
