/*
 * Models a Windows event deserialized from XML: system fields such as event id, record id,
 * computer and creation time, plus named data items read through a name-to-value dictionary that
 * is built on first use.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class Event
    {
        /// <summary>
        /// Built on the first Get call from EventData and reused afterwards, so later changes to
        /// EventData are not reflected in lookups.
        /// </summary>
        Dictionary<string, string> dict;

        [XmlElement]
        public EventSystem System { get; set; }

        /// <summary>
        /// This will be the bag of key/value pairs for all the contextual data of the event.
        /// </summary>
        [XmlArray, XmlArrayItem(ElementName = "Data", Type = typeof(EventData))]
        public EventData[] EventData { get; set; }

        public string Get(string name, string defaultValue = null)
        {
            if (dict == null)
            {
                // Entries with a null Name are skipped, while duplicate names make ToDictionary
                // throw.
                dict = this.EventData.Where(a => a.Name != null).ToDictionary(a => a.Name, a => a.Value);
            }
            // A name that is not present returns defaultValue, which is null unless the caller
            // passes one.
            if (!dict.TryGetValue(name, out string result))
                return defaultValue;
            return result;
        }
    }

    public class EventSystem
    {
        [XmlElement]
        public long EventID { get; set; }
        [XmlElement]
        public TimeCreated TimeCreated { get; set; }
        [XmlElement]
        public long EventRecordID { get; set; }
        [XmlElement]
        public string Computer { get; set; }
    }
    public class TimeCreated
    {
        [XmlAttribute]
        public DateTime SystemTime { get; set; }
    }
}
