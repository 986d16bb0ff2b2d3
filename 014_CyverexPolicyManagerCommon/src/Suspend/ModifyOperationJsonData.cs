/*
 * Collects the attribute change records for one modify operation. Create starts an empty
 * AttrChanges list, and Add or AddWithOldDisplay each append one record. An instance made with the
 * plain constructor has a null list, so both methods throw ArgumentNullException on it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ModifyOperationJsonData : ValueJsonData<ModifyOperationJsonData>
    {
        [JsonProperty("attrChanges")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<ModifyOperationAttributeJsonData>))]
        public List<ModifyOperationAttributeJsonData> AttrChanges { get; set; }

        public static ModifyOperationJsonData Create()
        {
            ModifyOperationJsonData item = new Suspend.ModifyOperationJsonData();
            item.AttrChanges = new List<ModifyOperationAttributeJsonData>();
            return item;
        }

        /// <summary>
        /// Appends without checking for an existing record of the same attribute, so records keep
        /// their call order; OldValueDisplay is left null here.
        /// </summary>
        public void Add(ChangeAttributeActionEnum action, string attrName, string attrType, object oldValue, object newValue,
            string tag = null, object refIdValue = null)
        {
            if (AttrChanges == null)
            {
                throw new ArgumentNullException("AttrChanges");
            }
            AttrChanges.Add(new ModifyOperationAttributeJsonData()
            {
                Attribute = attrName,
                Action = action,
                AttrType = attrType,
                OldValue = oldValue,
                NewValue = newValue,
                Tag = tag,
                RefIdValue = refIdValue
            });
        }

        /// <summary>
        /// Works like Add but fills OldValueDisplay, and it leaves RefIdValue null because it takes
        /// no reference value.
        /// </summary>
        public void AddWithOldDisplay(ChangeAttributeActionEnum action, string attrName, string attrType, object oldValue, string oldDisplay, object newValue,
            string tag = null)
        {
            if (AttrChanges == null)
            {
                throw new ArgumentNullException("AttrChanges");
            }
            AttrChanges.Add(new ModifyOperationAttributeJsonData()
            {
                Attribute = attrName,
                Action = action,
                AttrType = attrType,
                OldValue = oldValue,
                NewValue = newValue,
                Tag = tag,
                OldValueDisplay=oldDisplay
            });
        }
    }
}
