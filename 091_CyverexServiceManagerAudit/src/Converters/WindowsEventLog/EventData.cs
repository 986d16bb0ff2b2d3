using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    /// <summary>
    /// One named Data item of the event XML's EventData part.
    /// </summary>
    public class EventData
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
