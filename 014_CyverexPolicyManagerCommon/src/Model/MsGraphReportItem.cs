/*
 * Holds a report's path and display name plus two boolean flags, Date and Period.
 */
using System.Xml.Serialization;
using System.IO;


namespace Cyverex.PolicyManager.Common.Model
{
    #region MS GRAPH REPORTS

    public class MsGraphReportItem
    {
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public bool Date { get; set; }
        public bool Period { get; set; }
    }

    #endregion

}
