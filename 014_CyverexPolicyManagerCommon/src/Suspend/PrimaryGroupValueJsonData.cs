/*
 * Stores an account's old and new primary group as a JSON payload. It holds the sids and DN values
 * of both groups, the old group's token, the new group's name, and whether the account was already
 * a member of the new group.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class PrimaryGroupValueJsonData : ValueJsonData<PrimaryGroupValueJsonData>
    {
        [Newtonsoft.Json.JsonProperty("OldPrimaryGroupSid")]
        public string OldPrimaryGroupSid { get; set; }

        [Newtonsoft.Json.JsonProperty("OldPrimaryGroupToken")]
        public int OldPrimaryGroupToken { get; set; }

        /// <summary>
        /// This property is typed object although Create passes a string. A string reads back as a
        /// string, but any other JSON shape does not, and the same holds for NewPrimaryGroupDN and
        /// NewPrimaryGroupName.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("OldPrimaryGroupDN")]
        public object OldPrimaryGroupDN { get; set; }

        [Newtonsoft.Json.JsonProperty("WasAMemberNewPrimary")]
        public bool WasAMemberNewPrimary { get; set; }

        [Newtonsoft.Json.JsonProperty("NewPrimaryGroupSid")]
        public string NewPrimaryGroupSid { get; set; }

        [Newtonsoft.Json.JsonProperty("NewPrimaryGroupDN")]
        public object NewPrimaryGroupDN { get; set; }

        [Newtonsoft.Json.JsonProperty("NewPrimaryGroupName")] 
        public object NewPrimaryGroupName { get; set; }

        [Newtonsoft.Json.JsonProperty("Tag")] 
        public string Tag { get; set; }

        /// <summary>
        /// The parameter order differs from the property order, since the old DN comes before the
        /// old token. Several string parameters sit next to each other, so misplaced positional
        /// strings compile unnoticed; named arguments make the mapping explicit.
        /// </summary>
        public static PrimaryGroupValueJsonData Create(string oldPrimaryGroupSid, string oldPrimaryGroupDN, int oldPrimaryGroupToken,
            string newPrimaryGroupSid, string newPrimaryGroupDN, string newPrimaryGroupName, bool wasAMemberNewPrimary, string tag = null)
        {
            return new PrimaryGroupValueJsonData
            {
                WasAMemberNewPrimary = wasAMemberNewPrimary,
                OldPrimaryGroupSid = oldPrimaryGroupSid,
                OldPrimaryGroupToken = oldPrimaryGroupToken,
                NewPrimaryGroupDN = newPrimaryGroupDN,
                NewPrimaryGroupName = newPrimaryGroupName,
                NewPrimaryGroupSid = newPrimaryGroupSid,
                OldPrimaryGroupDN = oldPrimaryGroupDN,
                Tag = tag
            };
        }
    }
}
