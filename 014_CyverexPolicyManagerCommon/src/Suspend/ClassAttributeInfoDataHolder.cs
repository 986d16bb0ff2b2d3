/*
 * JSON holder that maps names to ClassAttributeInfoData entries under an Id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ClassAttributeInfoDataHolder
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("attributesWithNames")]
        public Dictionary<string, Common.Suspend.ClassAttributeInfoData> AttributesWithNames { get; set; }


        /// <summary>
        /// Create sets only the Id and an empty, case-sensitive dictionary, and the caller adds the
        /// entries; adding a repeated key with Add throws.
        /// </summary>
        public static ClassAttributeInfoDataHolder Create(string Id)
        {
            Suspend.ClassAttributeInfoDataHolder item = new Suspend.ClassAttributeInfoDataHolder();
            item.Id = Id;
            item.AttributesWithNames = new Dictionary<string, ClassAttributeInfoData>();
            return item;
        }
    }
}
