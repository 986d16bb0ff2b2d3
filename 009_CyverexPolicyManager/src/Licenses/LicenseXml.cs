using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// Defines the <see cref="ConfigFileNode" />
    /// </summary>
    public class ConfigFileNode
    {
        #region Fields

        /// <summary>
        /// Gets or sets the Id
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Tag
        /// </summary>
        [XmlAttribute("Tag")]
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Skip
        /// </summary>
        [XmlAttribute("DoNotenforce")]
        public bool Skip { get; set; }

        /// <summary>
        /// Gets or sets the Children
        /// </summary>
        [XmlElement("Node")]
        public List<ConfigFileNode> Children { get; set; }

        /// <summary>
        /// Gets or sets the TargetClass
        /// </summary>
        [XmlAttribute("TargetClass")]
        public string TargetClass { get; set; }

        /// <summary>
        /// Gets or sets the ConfigTag
        /// </summary>
        [XmlAttribute("ConfigTag")]
        public string ConfigTag { get; set; }

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="ConfigFileRootNode" />
    /// </summary>
    [System.Serializable]
    [XmlRoot(ElementName = "RootNode")]
    public class ConfigFileRootNode
    {
        #region Fields

        /// <summary>
        /// Defines the _serializer
        /// </summary>
        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ConfigFileRootNode));

        /// <summary>
        /// Gets or sets the Children
        /// </summary>
        [XmlElement("Node")]
        public List<ConfigFileNode> Children { get; set; }

        #endregion Fields

        #region Methods

        /// <summary>
        /// The FromXml
        /// </summary>
        /// <param name="strXml">The strXml<see cref="string"/></param>
        /// <returns>The <see cref="ConfigFileRootNode"/></returns>
        public static ConfigFileRootNode FromXml(string strXml)
        {
            using (XmlTextReader xr = new XmlTextReader(new StringReader(strXml)))
            {
                // DTDs are rejected and no resolver is set, so the input cannot pull in external
                // entities or expand DTD-defined entities.
                xr.DtdProcessing = DtdProcessing.Prohibit;
                xr.XmlResolver = null;
                // The as-cast yields null rather than throwing if the root is a different type.
                // Malformed XML or a wrong root element still throws from Deserialize.
                return _serializer.Deserialize(xr) as ConfigFileRootNode;
            }
        }

        /// <summary>
        /// The ToXml
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        public string ToXml()
        {
            var stringBuilder = new StringBuilder();
            // The declaration is written by hand and the writer's own is suppressed. Writing to a
            // StringBuilder always yields UTF-16 text, so "utf-16" is declared to match the string
            // regardless of the Encoding setting.
            stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            var xmlWritterSettings = new XmlWriterSettings();
            xmlWritterSettings.Indent = true;
            xmlWritterSettings.Encoding = Encoding.Unicode;
            xmlWritterSettings.OmitXmlDeclaration = true;

            // The writer must be disposed before the builder is read so that buffered output is
            // flushed.
            using (var writter = XmlWriter.Create(stringBuilder, xmlWritterSettings))
            {
                _serializer.Serialize(writter, this);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// The licence cache in this older form: a node per plan and, under it, a node per service, each with the
        /// cache's StringId as Id (the name this form gives them) and its display name as Name; null for no cache.
        /// </summary>
        public static ConfigFileRootNode FromLicenseCache(Cyverex.PolicyManager.Common.License.LicenseCache cache)
        {
            if (cache == null)
            {
                return null;
            }

            return new ConfigFileRootNode
            {
                Children = (cache.Licenses ?? new List<Cyverex.PolicyManager.Common.License.LicenseCacheItem>()).ConvertAll(license => new ConfigFileNode
                {
                    Id = license.StringId,
                    Name = license.DisplayName,
                    Children = (license.Services ?? new List<Cyverex.PolicyManager.Common.License.ServiceCacheItem>()).ConvertAll(service => new ConfigFileNode
                    {
                        Id = service.StringId,
                        Name = service.DisplayName
                    })
                })
            };
        }

        #endregion Methods
    }
}
