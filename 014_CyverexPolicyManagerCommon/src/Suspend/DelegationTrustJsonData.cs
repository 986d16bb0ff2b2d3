/*
 * Captures two delegation flags, a delegation target string and a tag as a JSON payload with
 * capitalized keys. Create sets the two flags and the tag and leaves AllowedToDelegateTo null.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class DelegationTrustJsonData : ValueJsonData<DelegationTrustJsonData>
    {
        [Newtonsoft.Json.JsonProperty("TrustedToAuthForDelegation")] 
        public bool TrustedToAuthForDelegation { get; set; }

        [Newtonsoft.Json.JsonProperty("TrustedForDelegation")]
        public bool TrustedForDelegation { get; set; }

        [Newtonsoft.Json.JsonProperty("AllowedToDelegateTo")] 
        public string AllowedToDelegateTo { get; set; }

        [Newtonsoft.Json.JsonProperty("Tag")]
        public string Tag { get; set; }

        /// <summary>
        /// trustedForDelegation is the first parameter, although TrustedToAuthForDelegation is
        /// declared first among the properties. Swapping the two bool arguments still compiles
        /// without any warning.
        /// </summary>
        public static DelegationTrustJsonData Create(bool trustedForDelegation, bool trustedToAuthForDelegation, string tag = null)
        {
            return new DelegationTrustJsonData
            {
                TrustedForDelegation = trustedForDelegation,
                TrustedToAuthForDelegation = trustedToAuthForDelegation,
                Tag = tag
            };
        }
    }
}
