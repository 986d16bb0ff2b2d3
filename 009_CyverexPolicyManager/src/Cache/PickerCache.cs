using System;

namespace Cyverex.PolicyManager
{
    /// <summary>The parameter pickers' data the rule manager collects, kept in the cache table under the settings key it was built with.</summary>
    public class PickerCache
    {
        public string Key { get; set; }
        public DateTime CreatedDate { get; set; }
        public SerializableDictionary<string, string> DicParametersPickerInfo { get; set; }

        public static PickerCache FromXml(string strXml)
        {
            return XmlRecord.FromXml<PickerCache>(strXml);
        }

        public string ToXml()
        {
            return XmlRecord.ToXml(this);
        }
    }
}
