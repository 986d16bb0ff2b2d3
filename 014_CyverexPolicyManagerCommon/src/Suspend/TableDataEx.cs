/*
 * Table data for report sections: header columns and rows of cell values, each cell with an
 * optional space-separated tag string. AddRow, AddRowWithMultiline and AddErrorRow each turn a
 * string array into one row and append it to Rows. They choose tags such as boldText, datetime, br
 * and redText by column position and content. Rows must already exist before any of them is
 * called; IconReportSection.CreateTable sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class TableRowVal
    {
        [XmlAttribute]
        public string Val { get; set; }

        [XmlAttribute]
        public string Tag { get; set; }

        [XmlAttribute]
        public string ExtTag { get; set; }

        public static TableRowVal Create(string val, string tag = null, string extTag = null)
        {
            TableRowVal item = new TableRowVal();
            item.Val = val;
            item.Tag = tag;
            item.ExtTag = extTag;
            return item;
        }
    }

    [Serializable]
    public class TableRowExtData
    {
        [XmlArrayItem("val")]
        [XmlArray("values")]
        public List<TableRowVal> Values { get; set; }
    }

    [Serializable]
    public class TableDataEx
    {
        [XmlArrayItem("header")]
        [XmlArray("headers")]
        public List<TableColumnData> Headers { get; set; }

        [XmlArrayItem("row")]
        [XmlArray("rows")]
        public List<TableRowExtData> Rows { get; set; }

        /// <summary>
        /// A shape test, not parsing: returns true when the text ends in Z and has exactly two
        /// colons, two hyphens and one dot, as in yyyy-MM-ddTHH:mm:ss.fffZ. Text without fractional
        /// seconds fails.
        /// </summary>
        private bool IsDateTimeVal(string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                if (str.EndsWith("Z", StringComparison.Ordinal))
                {
                    if (str.Split(new char[] { ':' }).Count() == 3)
                    {
                        if (str.Split(new char[] { '-' }).Count() == 3)
                        {
                            if (str.Split(new char[] { '.' }).Count() == 2)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public void AddRow(string[] data, bool firstBold)
        {
            TableRowExtData row = new TableRowExtData();
            row.Values = new List<TableRowVal>();
            for (int i = 0; i < data.Count(); i++)
            {
                StringBuilder sb = new StringBuilder();
                // Both sides are bool, so & gives the same result as && here.
                if (i == 0 & firstBold)
                {
                    sb.Append("boldText");
                }
                if (IsDateTimeVal(data[i]))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append("datetime");
                }
                string tag = sb.ToString();
                // An empty tag becomes null, so the Tag attribute is left out. For example, with
                // firstBold, a timestamp in column 0 gets "boldText datetime" and plain text in
                // column 1 gets no tag.
                row.Values.Add(TableRowVal.Create(data[i], tag.Length>0? tag:null));
            }
            this.Rows.Add(row);
        }

        /// <summary>
        /// mlNumbers is a comma list of zero-based column indexes and becomes "1,2" when blank.
        /// Indexes are matched as text, so " 2" with a space does not match.
        /// </summary>
        public void AddRowWithMultiline(string[] data, bool firstBold, string mlNumbers = null)
        {
            if (string.IsNullOrWhiteSpace(mlNumbers))
            {
                mlNumbers = "1,2";
            }
            string[] mlc = mlNumbers.Split(new char[] { ',' });
            TableRowExtData row = new TableRowExtData();
            row.Values = new List<TableRowVal>();
            for (int i = 0; i < data.Count(); i++)
            {
                string tag = i == 0 & firstBold ? "boldText" : null;
                if (mlc.Contains(i.ToString()))
                {
                    // br replaces boldText, so column 0 loses its bold if it is listed; this
                    // method does no date detection.
                    tag = "br";
                }
                row.Values.Add(TableRowVal.Create(data[i],tag));
            }
            this.Rows.Add(row);
        }

        /// <summary>
        /// errorColNumber has the form "red columns~error column" and defaults to "0,1~1".
        /// </summary>
        public void AddErrorRow(string[] data, bool firstBold = false, string errorColNumber = null)
        {
            if (string.IsNullOrWhiteSpace(errorColNumber))
            {
                errorColNumber = "0,1~1";
            }
            int errCol = -1;
            string[] n2 = errorColNumber.Split(new char[] { '~' });
            // With no '~', or more than one, errCol stays -1 and no cell is bolded as an error; a
            // non-number after '~' makes Convert.ToInt32 throw FormatException.
            if (n2.Count() == 2)
            {
                errCol = Convert.ToInt32(n2[1]);
            }
            string[] ml = n2[0].Split(new char[] { ',' });
            TableRowExtData row = new TableRowExtData();
            row.Values = new List<TableRowVal>();
            for (int i = 0; i < data.Count(); i++)
            {
                StringBuilder sb = new StringBuilder();

                if (ml.Contains(i.ToString()))
                {
                    sb.Append("redText");
                }
                // && binds tighter than ||, so a cell is bold when it is column 0 with firstBold,
                // or when it is the error column and contains "Error" in exactly that case. With
                // the default, data ["Step", "Error: x"] gives "redText" and "redText boldText".
                if (i == 0 & firstBold || (i == errCol && data[i].IndexOf("Error") != -1))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append("boldText");
                }
                if (IsDateTimeVal(data[i]))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append("datetime");
                }
                string tag = sb.ToString();
                row.Values.Add(TableRowVal.Create(data[i], tag.Length > 0 ? tag : null));
            }
            this.Rows.Add(row);
        }
    }
}
