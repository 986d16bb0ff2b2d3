/*
 * Describes one audited change to an object as serializable records. A ChangesRecord holds who
 * made the change, when and why. PropChanged holds the old and new values of each property, and
 * OpExecutionHistory holds the outcome of each operation. ChangesRecord also carries optional
 * approval data and report sections built from SectionRecordData, PropertyTableData and table
 * rows. ChangesRecord and SectionsReportXml each turn themselves into indented XML through their
 * own cached XmlSerializer, and only ChangesRecord can be rebuilt from that XML. The DataContract
 * attributes shape DataContractSerializer output, while the Xml* attributes shape only
 * XmlSerializer output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract]
    public class PropChanged
    {
        [DataMember]
        public PropChangeTypeEnum OpType { get; set; }

        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public string Property { get; set; }

        [DataMember]
        public string Tag { get; set; }

        /// <summary>
        /// OldValues and NewValues are lists so that a multi-valued property can record several
        /// entries in one change; nothing here keeps the two lists the same length.
        /// </summary>
        [DataMember]
        public List<string> OldValues { get; set; }

        [DataMember]
        public List<string> NewValues { get; set; }
    }

    [Serializable]
    [DataContract]
    public class OpExecutionHistory
    {
        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public string RuleName { get; set; }

        [DataMember]
        public DateTime StartedAt { get; set; }

        [DataMember]
        public DateTime EndAt { get; set; }
    }


    [Serializable]
    [DataContract]
    public class ApprovalInfo
    {
        [DataMember]
        public string ApprovedBy { get; set; }

        [DataMember]
        public string ApprovalComment { get; set; }

        [DataMember]
        public string ApprovedId { get; set; }

        [DataMember]
        public string ApprovedSid { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ChangesRecord
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string ObjectId { get; set; }

        [DataMember]
        public string ObjectName { get; set; }

        [DataMember]
        public string ObjectClass { get; set; }

        [DataMember]
        public string ObjectPath { get; set; }

        [DataMember]
        public string RuleId { get; set; }

        [DataMember]
        public string RuleName { get; set; }

        [DataMember]
        public string InitiatIp { get; set; }

        [DataMember]
        public string Initiator { get; set; }

        [DataMember]
        public string InitiatorId { get; set; }

        [DataMember]
        public int InitiatorType { get; set; }

        [DataMember]
        public DateTime ModifiedAt { get; set; }

        [DataMember]
        public String Reason { get; set; }

        [DataMember]
        public ApprovalInfo Approval { get; set; }

        [DataMember]
        public string WorkItemId { get; set; }
        
        /// <summary>
        /// IgnoreDataMember removes CorrelationId only from data-contract serialization.
        /// XmlSerializer does not read that attribute, so ToXml still writes a CorrelationId
        /// element and FromXml reads it back.
        /// </summary>
        [IgnoreDataMember]
        public Guid CorrelationId { get; set; }

        [DataMember]
        public List<PropChanged> ChangedProperties { get; set; }

        /// <summary>
        /// These attributes affect only the XmlSerializer used by ToXml and FromXml, which writes
        /// the list as an Operations element holding one rec element per entry. Changing them stops
        /// FromXml from reading XML produced under the current names.
        /// </summary>
        [DataMember]
        [XmlArray("Operations"), XmlArrayItem("rec")]
        public List<OpExecutionHistory> ExecutionAudit { get; set; }

        [DataMember]
        public List<SectionRecordData> SectionInfo { get; set; }

        [DataMember]
        public OperationTypeEnum OperationType { get; set; }

        /// <summary>
        /// Writes the declaration by hand and sets OmitXmlDeclaration, so the declaration appears
        /// exactly once. When XmlWriter writes into a StringBuilder, the Encoding setting does not
        /// change the text, so the utf-8 label comes only from the literal line. The using block
        /// disposes the writer, which flushes all output into sb before it is read.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {                
                _serializer.Serialize(w, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Building an XmlSerializer is costly, so one instance is created with the type's static
        /// initialization and shared by ToXml and FromXml.
        /// </summary>
        static XmlSerializer _serializer = new XmlSerializer(typeof(ChangesRecord));
        public static ChangesRecord FromXml(String xml)
        {
            ChangesRecord p;
            // DtdProcessing.Prohibit makes the reader throw XmlException if the input contains a
            // DTD. Malformed XML, or a root element that is not ChangesRecord, makes Deserialize
            // throw InvalidOperationException, and a null xml fails in the StringReader
            // constructor.
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit })
            {
                p = (ChangesRecord)_serializer.Deserialize(reader);
            }

            return p;
        }
    }


    /// <summary>
    /// These report types have no DataContract attributes, so XmlSerializer shapes them from their
    /// public properties and the element names given by the Xml* attributes.
    /// </summary>
    [Serializable]
    public class TableColumnData
    {
        public string Name { get; set; }
        public string Tag { get; set; }
    }

    [Serializable]
    public class TableRowData
    {
        /// <summary>
        /// Values holds one string per cell; nothing here ties its count to the Headers of the
        /// enclosing section.
        /// </summary>
        [XmlArray("values"), XmlArrayItem("val")]
        public List<string> Values { get; set; }
    }

    [Serializable]
    public class PropertyTableData
    {
        public string Name {get; set;}
        public string Value {get; set;}
        public string Tag {get; set;}
    }

    [Serializable]
    public class SectionRecordData
    {
        public string SectionName { get; set; }

        public string LeadTitle { get; set; }

        public string BottomTitle { get; set; }

        public string Type { get; set; }

        [XmlArray("properties"), XmlArrayItem("prop")]
        public List<PropertyTableData> PropertyTableData { get; set; }

        public List<TableColumnData> Headers { get; set; }

        [XmlArray("rows"), XmlArrayItem("row")]
        public List<TableRowData> Rows { get; set; }
    }

    [Serializable]
    public class SectionsReportXml
    {
        public string ReportTitle { get; set; }
        public string ReportDescription { get; set; }
        public string ReportHeader { get; set; }
        public string ReportFooter { get; set; }
        public DateTime ReportDate { get; set; }
        
        public List<SectionRecordData> SectionInfo { get; set; }

        /// <summary>
        /// Follows the same steps as ChangesRecord.ToXml with this type's own cached serializer, so
        /// the output starts with a single hand-written utf-8 declaration line.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(w, this);
            }
            return sb.ToString();
        }
        static XmlSerializer _serializer = new XmlSerializer(typeof(SectionsReportXml));
    }

    [Serializable]
    [DataContract]
    public class RhMemberRecord
    {
        [DataMember]
        public string Dn { get; set; }

        [DataMember]
        public string CanonicalName { get; set; }

        [DataMember]
        public string ObjectType { get; set; }
    }

    [Serializable]
    [DataContract]
    public class RhRestrictGroupRecord
    {
        [DataMember]
        public string GroupId { get; set; }

        [DataMember]
        public string Dn { get; set; }

        [DataMember]
        public string CanonicalName { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// MembersRemoved and MembersUpdated are plain counters, while MembersRemovedList and
        /// MembersRemovedErrors hold the details; nothing here keeps the counts equal to the list
        /// sizes.
        /// </summary>
        [DataMember]
        public Int64 MembersRemoved { get; set; }

        [DataMember]
        public Int64 MembersUpdated { get; set; }

        [DataMember]
        public Int32 Errors { get; set; }

        [DataMember]
        public List<RhMemberRecord> MembersRemovedList { get; set; }

        [DataMember]
        public List<string> MembersRemovedErrors { get; set; }

        [DataMember]
        public string ErrorDetails { get; set; }
    }
}
