/*
 * Holds a group's Id and DisplayName as XML attributes and converts them to and from XML with one
 * shared serializer. FromXml lets parse errors propagate, while TryDeserializeFromXml catches them
 * and reports false.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Model
{
    [XmlRoot("GroupObjectHolder")]
    public class GroupObjectHolder
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }




        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GroupObjectHolder));


        public static GroupObjectHolder FromXml(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                return Serializer.Deserialize(sr) as GroupObjectHolder;
            }
        }

        public static bool TryDeserializeFromXml(string xml, out GroupObjectHolder goh)
        {
            goh = null;
            try
            {
                using (var sr = new StringReader(xml))
                {
                    goh = Serializer.Deserialize(sr) as GroupObjectHolder;
                }
                // Any exception, including a null xml rejected by the StringReader constructor,
                // falls into the empty catch and yields false with goh left null.
                return true;
            }
            catch { }
            return false;
        }

        public string ToXml()
        {
            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            {
                using (var xw = XmlWriter.Create(sw))
                {
                    Serializer.Serialize(xw, this);
                }
            }
            return sb.ToString();
        }
    }
}
