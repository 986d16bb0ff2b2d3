using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// What an attribute update changed: each attribute's values before and after (for the undo), and
    /// the same as text for the report.
    /// </summary>
    [Serializable]
    public class AttrUpdateInfos
    {
        [XmlArray("Records")]
        [XmlArrayItem("Record")]
        public List<AttrUpdateInfo> AttrsRecords { get; set; }

        [XmlArray("DisplayRecords")]
        [XmlArrayItem("Record")]
        public List<AttrDisplInfo> AttrsDisplayRecords { get; set; }
    }

    /// <summary>
    /// One attribute's values before and after the update; NewValue is null when it was cleared.
    /// </summary>
    [Serializable]
    public class AttrUpdateInfo
    {
        public AttrUpdateInfo()
        {
        }

        public AttrUpdateInfo(AttrValues oldValue, AttrValues newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public AttrValues OldValue { get; set; }

        public AttrValues NewValue { get; set; }
    }

    /// <summary>
    /// One report line: the attribute as the console names it, its value before and after.
    /// </summary>
    [Serializable]
    public class AttrDisplInfo
    {
        public AttrDisplInfo()
        {
        }

        public AttrDisplInfo(string attribute, string oldValue, string newValue)
        {
            Attribute = attribute;
            OldValue = oldValue;
            NewValue = newValue;
        }

        [XmlAttribute("attribute")]
        public string Attribute { get; set; }

        [XmlAttribute("old")]
        public string OldValue { get; set; }

        [XmlAttribute("new")]
        public string NewValue { get; set; }
    }
}
