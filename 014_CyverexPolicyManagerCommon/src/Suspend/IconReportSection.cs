/*
 * Describes one report section with a status, titles, a list of name/value properties and an
 * optional table. IconReportSection.Create prepares the property list, CreateTable builds the
 * table header, and rows are then added through the TableDataEx methods. Each PropertyTableDataEx
 * becomes a prop element with Name, Value and Tag attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{

    [Serializable]
    public class PropertyTableDataEx
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public string Tag { get; set; }

        public static PropertyTableDataEx Create(string name, string value, string tag = null)
        {
            PropertyTableDataEx item = new PropertyTableDataEx();
            item.Name = name;
            item.Value = value;
            item.Tag = tag;
            return item;
        }
    }

    [Serializable]
    public class IconReportSection
    {
        [XmlAttribute]
        public Common.Suspend.ReportSectionStatus Status { get; set; }

        [XmlAttribute]
        public string Title { get; set; }

        [XmlAttribute]
        public string SubTitle { get; set; }

        [XmlAttribute]
        public string Tag { get; set; }

        /// <summary>
        /// Written as a properties element that wraps one prop element per entry.
        /// </summary>
        [XmlArray("properties")]
        [XmlArrayItem("prop")]
        public List<Common.Suspend.PropertyTableDataEx> PropertyTableData { get; set; }

        [XmlElement("TableDataEx")]
        public Common.Suspend.TableDataEx Table { get; set; }

        /// <summary>
        /// Replaces any existing table with one header per column name, in array order, and an
        /// empty row list, which the TableDataEx Add methods require; a null array throws.
        /// </summary>
        public void CreateTable(string[] columns)
        {
            Table = new TableDataEx();
            Table.Headers = new List<TableColumnData>();
            Table.Rows = new List<TableRowExtData>();

            foreach (string col in columns)
            {
                Table.Headers.Add(new TableColumnData()
                {
                    Name = col
                });
            }
        }

        /// <summary>
        /// Table stays null until CreateTable is called; tag defaults to null and is then left out
        /// of the XML.
        /// </summary>
        public static IconReportSection Create(string title, string subtitle, ReportSectionStatus status, string tag = null)
        {
            Suspend.IconReportSection item = new Suspend.IconReportSection();
            item.Title = title;
            item.SubTitle = subtitle;
            item.Status = status;
            item.PropertyTableData = new List<PropertyTableDataEx>();
            item.Tag = tag;
            return item;
        }
    }
}
