using System;
using System.Text;
using Cyverex.Graph.Common.Utils;
using Newtonsoft.Json;

namespace Cyverex.Graph.Common
{
    /// <summary>
    /// Claims from an id token payload. Claims absent from the token stay null.
    /// </summary>
    public class IdToken
    {
        /// <summary>
        /// The issuer of the token.
        /// </summary>
        [JsonProperty(PropertyName = "iss")]
        public string Issuer { get; set; }

        /// <summary>
        /// The value is a GUID that represents the Azure AD object ID of the user.
        /// </summary>
        [JsonProperty(PropertyName = "oid")]
        public string ObjectId { get; set; }

        /// <summary>
        /// Identifies the subject of the token. This value is immutable and cannot be reassigned or reused.
        /// </summary>
        [JsonProperty(PropertyName = "sub")]
        public string Subject { get; set; }

        /// <summary>
        /// Alphanumeric identifier of the tenant that issued the token.
        /// </summary>
        [JsonProperty(PropertyName = "tid")]
        public string TenantId { get; set; }

        /// <summary>
        /// Indicates the version of the id_token.
        /// </summary>
        [JsonProperty(PropertyName = "ver")]
        public string Version { get; set; }

        /// <summary>
        /// The primary username could be the preferred email or UPN of the user. May or may not be present.
        /// </summary>
        [JsonProperty(PropertyName = "preferred_username")]
        public string PreferredUsername { get; set; }

        /// <summary>
        /// Human-readable name of the resource owner. Available only if the scope profile is requested.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Datacenter specific identifier. May or may not be present.
        /// </summary>
        [JsonProperty(PropertyName = "home_oid")]
        public string HomeObjectId { get; set; }


        /// <summary>
        /// Null or empty input gives null. Fewer than two dot-separated segments throws
        /// FormatException. Only the second, payload segment is decoded.
        /// </summary>
        public static IdToken Parse(string idToken)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                return null;
            }

            var components = idToken.Split('.');
            if (components.Length < 2)
            {
                throw new FormatException("Id Token has invalid format.");
            }

            try
            {
                var b64 = B64UrlUtils.Base64UrlDecodeToBytes(components[1]);
                var json = Encoding.UTF8.GetString(b64);
                return JsonConvert.DeserializeObject(json, typeof(IdToken)) as IdToken;
            }
            catch (Exception exc)
            {
                // Decoding and json failures surface as a plain Exception with the cause as inner
                // exception, not as FormatException.
                throw new Exception("Id Token has invalid format.", exc);
            }
        }

        /// <summary>
        /// Serialized id token as a json string.
        /// </summary>
        /// <returns>Serialized id token.</returns>
        public override string ToString()
        {
            // Produces only an encoded payload. Parse reads it back only as the second segment,
            // for example "." + ToString().
            var resultJson = JsonConvert.SerializeObject(this);
            var result = Convert.ToBase64String(Encoding.UTF8.GetBytes(resultJson));
            // Unpadded base64url, the form Base64UrlDecodeToBytes accepts.
            return result.Replace("=", "").Replace('+', '-').Replace('/', '_');
        }
    }
}
