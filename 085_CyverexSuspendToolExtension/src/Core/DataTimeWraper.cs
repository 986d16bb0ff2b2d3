using System;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Core
{
    /// <summary>
    /// A date kept in reports and settings as XML: the value is written in round-trip form, so a
    /// saved date reads back to the same instant.
    /// </summary>
    [Serializable]
    public class DataTimeWraper
    {
        public DataTimeWraper()
        {
        }

        public DataTimeWraper(DateTime value)
        {
            Value = value;
        }

        [XmlAttribute("value")]
        public DateTime Value { get; set; }

        public override string ToString()
        {
            return Value.ToString("o");
        }
    }
}
