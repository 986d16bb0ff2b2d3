/*
 * Serializes a list of license plan changes to indented XML with a UTF-8 declaration; each record
 * pairs old and new values for behaviour, quota, price and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Misc
{
    [Serializable]
    public class LCHRecord
    {
        public string PlanName { get; set; }

        public string PlanId { get; set; }

        public string BehaviourOld { get; set; }

        public string BehaviourNew { get; set; }

        public int QuotaOld { get; set; }

        public int QuotaNew { get; set; }

        public string PriceOld { get; set; }

        public string PriceNew { get; set; }

        public string MessageOld { get; set; }

        public string MessageNew { get; set; }
    }


    public class LicenseQuotaChangeXml
    {
        /// <summary>
        /// Created once and shared by every ToXml call on any instance.
        /// </summary>
        private static XmlSerializer _serializer =
            new XmlSerializer(typeof(LicenseQuotaChangeXml));


        public List<LCHRecord> LCHRecords { get; set; }

        public string ToXml()
        {
            var sb = new StringBuilder();
            // The declaration is written by hand and the writer's own is omitted, because an
            // XmlWriter over a StringBuilder ignores the Encoding setting and would declare
            // utf-16.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            using (var writer = XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }

            return sb.ToString();
        }
    }
}
