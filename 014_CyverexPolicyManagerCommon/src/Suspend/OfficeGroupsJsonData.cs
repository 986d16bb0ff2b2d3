/*
 * JSON list of group entries, each with an id, a name and a tag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class OfficeGroupsJsonData : ValueJsonData<OfficeGroupsJsonData>
    {
        [JsonProperty("groups")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<OfficeGroupJsonData>))]
        public List<OfficeGroupJsonData> Groups { get; set; }

        /// <summary>
        /// Create gives an empty Groups list. The plain constructor leaves the list null, and Add
        /// then throws NullReferenceException.
        /// </summary>
        public static OfficeGroupsJsonData Create()
        {
            OfficeGroupsJsonData item = new Suspend.OfficeGroupsJsonData();
            item.Groups = new List<OfficeGroupJsonData>();
            return item;
        }

        /// <summary>
        /// Appends one entry with no duplicate check or validation; tag may be null.
        /// </summary>
        public void Add(string id, string name, string tag)
        {
            Groups.Add(new OfficeGroupJsonData()
            {
                Id = id,
                Name = name,
                Tag = tag
            });
        }
    }
}
