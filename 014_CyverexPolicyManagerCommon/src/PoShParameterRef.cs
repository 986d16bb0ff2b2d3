using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A reference by name to one of a command's PoShParameters, listed in its general or more-options section.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PoShParameterRef
    {
        [DataMember]
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
