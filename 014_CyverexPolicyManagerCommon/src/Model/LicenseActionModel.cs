/*
 * Describes actions on licenses and their services as XML with a LicenseAction root. That root
 * holds a Licenses list of License elements, each with Service elements, and the actions
 * themselves are attributes. ToXml and FromXml share one static XmlSerializer, and FromXml turns
 * every failure, null input included, into a null result.
 */
namespace Cyverex.PolicyManager.Common.Model
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Used to describe action on plans of licenses.
    /// </summary>
    [Serializable]
    [XmlRoot("LicenseAction")]
    public class LicenseActionModel
    {
        /// <summary>
        /// The derived item classes are reached through the typed List properties, so the
        /// serializer knows them without XmlInclude.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LicenseActionModel));

        [XmlArray("Licenses")]
        [XmlArrayItem("License")]
        public List<LicenseItemActionModel> Licenses { get; set; }

        /// <summary>
        /// Enum values are written as member names in the attribute text. Renaming an enum member
        /// or any XmlAttribute/XmlArray name therefore breaks reading of XML already stored.
        /// </summary>
        [XmlAttribute("otherLicenseAction")]
        public LicenseItemAction OtherLicensesAction { get; set; }

        public string ToXml()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                Encoding = System.Text.Encoding.UTF8,
                OmitXmlDeclaration = true
            };

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                Serializer.Serialize(writer, this);
            }
            return builder.ToString();
        }

        public static LicenseActionModel FromXml(string xml)
        {
            System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new System.IO.StringReader(xml);
                using (XmlTextReader reader = new XmlTextReader(stringReader))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    return (LicenseActionModel)Serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Null input, malformed XML and an unexpected root all end here, so a null result
                // cannot tell a bad document from a missing one.
                return null;
            }
        }
    }

    /// <summary>
    /// StringId is written as the skuid attribute and Id as a separate id attribute; both are plain
    /// strings with no checks.
    /// </summary>
    public abstract class LicenseItemActionBase
    {
        /// <summary>
        /// SkuId should be unique in the collection
        /// </summary>
        [XmlAttribute("skuid")]
        public string StringId { get; set; }

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }
    }

    public class LicenseItemActionModel : LicenseItemActionBase
    {
        [XmlAttribute("action")]
        public LicenseItemAction Action { get; set; }

        /// <summary>
        /// The property is named Apps, but its XML names are Services and Service.
        /// </summary>
        [XmlArray("Services")]
        [XmlArrayItem("Service")]
        public List<AppItemActionModel> Apps { get; set; }

        [XmlAttribute("otherServicesAction")]
        public ServiceItemAction OtherServicesAction { get; set; }
    }

    public class AppItemActionModel : LicenseItemActionBase
    {
        [XmlAttribute("action")]
        public ServiceItemAction Action { get; set; }
    }
}
