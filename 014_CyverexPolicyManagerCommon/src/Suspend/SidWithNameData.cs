/*
 * Holds one sid with its name and mail as an entry in ShareFolderJsonData's revoked and added
 * lists. Create stores all three values unchanged.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class SidWithNameData : ValueJsonData<SidWithNameData>
    {
        [Newtonsoft.Json.JsonProperty("sid")]
        public string Sid { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("mail")]
        public string Mail { get; set; }

        public static SidWithNameData Create(string sid, string name, string mail)
        {
            return new SidWithNameData { Sid = sid, Name = name, Mail = mail };
        }
    }
}
