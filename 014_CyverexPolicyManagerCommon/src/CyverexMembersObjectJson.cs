/*
 * Json.NET models for directory objects and for changes to group membership.
 * CyverexMembersObjectJson holds three lists of MemberInfoJson (added, removed and tgm), and each
 * list goes through SingleOrArrayWriteConverter. MemberInfoJson binds its known properties by
 * explicit or default JSON names, and collects any other property in AdditionalData.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// No attributes, so Json.NET uses each C# property name unchanged as the JSON key.
    /// </summary>
    public class CyverexObjectJson
    {
        public string ObjectId { get; set; }
        public string ObjectDN { get; set; }
        public string ObjectViewId { get; set; }
        public string ObjectActionId { get; set; }
        public string ObjectGCViewId { get; set; }
        public string ObjectTag { get; set; }
        public string GuardianId { get; set; }
    }

    public class MemberInfoJson
    {
        /// <summary>
        /// The two id keys are camel-case and differ from the C# names only in their first letter.
        /// </summary>
        [JsonProperty("cyverexObjId")]
        public string CyverexObjId { get; set; }

        [JsonProperty("cyverexObjIdUnprotected")]
        public string CyverexObjIdUnprotected { get; set; }

        /// <summary>
        /// This property and the others without attributes below are keyed by their exact C# names.
        /// </summary>
        public bool NewAddedFlag { get; set; }

        /// <summary>
        /// The modes are nullable, so a missing or null JSON value reads as null rather than 0.
        /// </summary>
        [JsonProperty("StartMode")]
        public int? StartMode { get; set; }

        [JsonProperty("StartValue")]
        public string StartValue { get; set; }

        [JsonProperty("EndMode")]
        public int? EndMode { get; set; }

        [JsonProperty("EndValue")]
        public string EndValue { get; set; }

        public string ObjectId { get; set; }

        public string ParentOU { get; set; }

        public string FormServer { get; set; }

        public string DisplayName { get; set; }

        public string DistinguishedName { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Key is lower-case "mail", while the unattributed properties around it keep their
        /// Pascal-case names.
        /// </summary>
        [JsonProperty("mail")]
        public string Mail { get; set; }

        /// <summary>
        /// Collects every JSON property that matches no declared member on read, and Json.NET
        /// writes these back out as top-level properties on write.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class CyverexMembersObjectJson
    {
        /// <summary>
        /// Every list is read and written through SingleOrArrayWriteConverter, so that converter
        /// decides which JSON shapes each list accepts and produces.
        /// </summary>
        [JsonProperty("addedMembers"), JsonConverter(typeof(SingleOrArrayWriteConverter<MemberInfoJson>))]
        public List<MemberInfoJson> AddedMembers { get; set; }

        [JsonProperty("removedMembers"), JsonConverter(typeof(SingleOrArrayWriteConverter<MemberInfoJson>))]
        public List<MemberInfoJson> RemovedMembers { get; set; }

        [JsonProperty("tgmMembers"), JsonConverter(typeof(SingleOrArrayWriteConverter<MemberInfoJson>))]
        public List<MemberInfoJson> TgmMembers { get; set; }
    }
}
