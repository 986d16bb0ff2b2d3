/*
 * Holds alternate-name settings as attributes on one AlternateNamePolicy element and converts them
 * to and from XML text. GetDefault gives a starting policy, FromXml reads one through a shared
 * static serializer, and ToXml writes one with the same serializer after stamping a Version if
 * none is set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Policies
{
    [XmlRootAttribute("AlternateNamePolicy")]
    public class AlternateNamePolicy
    {
        /// <summary>
        /// Shared by FromXml and ToXml so both directions use one mapping, built once for the type.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(AlternateNamePolicy));

        [XmlAttribute("Version")]
        public string Version { get; set; }

        [XmlAttribute("ConflictResolution")]
        public ConflictResolutionMode ConflictResolution { get; set; }

        [XmlAttribute("AlternateGenerationRule")]
        public string AlternateGenerationRule { get; set; }

        [XmlAttribute("CounterFormat")]
        public string CounterFormat { get; set; }

        [XmlAttribute("PrefixValidation")]
        public bool PrefixValidation { get; set; }

        [XmlAttribute("IncludeContacts")]
        public bool IncludeContacts { get; set; }

        public static AlternateNamePolicy GetDefault()
        {
            // IncludeContacts and Version are not set, so they stay false and null; the empty
            // strings keep the two rule attributes present in the XML output, where null would
            // leave them out.
            var policy = new AlternateNamePolicy
            {
                ConflictResolution = ConflictResolutionMode.StopAndNotify,
                AlternateGenerationRule = string.Empty,
                CounterFormat = string.Empty,
                PrefixValidation = false
            };

            return policy;
        }

        /// <summary>
        /// Deserializes an input string to a AlternateNamePolicy object.
        /// </summary>
        /// <param name="strXml">XML string</param>
        /// <returns>Alternate name policy object</returns>
        public static AlternateNamePolicy FromXml(string strXml)
        {
            using (var reader = new System.Xml.XmlTextReader(new StringReader(strXml)))
            {
                // The reader has no resolver, so external resources named in the XML are not
                // fetched; a null strXml throws from StringReader first.
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as AlternateNamePolicy;
            }
        }

        /// <summary>
        /// Serializes the alternate name policy to an XML string.
        /// </summary>
        /// <returns>XML string</returns>
        public string ToXml()
        {

            if (string.IsNullOrWhiteSpace(this.Version))
            {
                // Stamps the running assembly's product version onto this object itself, not only
                // onto the output.
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                this.Version = fileVersion.ProductVersion;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");

            var settings = new System.Xml.XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.Unicode;
            settings.OmitXmlDeclaration = true;

            // The XML declaration comes only from the hand-written line above because the writer
            // omits its own; disposing the writer flushes the text into sb.
            using (var writer = System.Xml.XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }

            return sb.ToString();
        }
    }
}
