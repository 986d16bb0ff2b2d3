/*
 * Serializes a uid/utid pair to JSON under the names "uid" and "utid" and returns it as unpadded
 * base64url text, the client_info value used by both the authorize and token responses.
 */
namespace Cyverex.ServiceManager.Authorization.Model
{
    using Newtonsoft.Json;
    using System;
    using System.Text;

    class ClientInfo
    {
        [JsonProperty("uid")]
        public string UniqueIdentifier { get; set; }

        [JsonProperty("utid")]
        public string UniqueTenantIdentifier { get; set; }

        public override string ToString()
        {
            // For example, 34 bytes of JSON give 48 base64 characters ending in "==", which are
            // trimmed to 46.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this))).Replace("=", "").Replace('+', '-').Replace('/', '_');
        }

        internal static string Build(string uid, string utid)
        {
            return new ClientInfo
            {
                UniqueIdentifier = uid,
                UniqueTenantIdentifier = utid,
            }.ToString();
        }
    }
}
