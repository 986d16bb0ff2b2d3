/*
 * Records recipient-type values as a JSON payload. Only RecipientTypeDetails can be set through
 * Create; callers assign the other four values directly.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ConvertToSharedJsonData : ValueJsonData<ConvertToSharedJsonData>
    {
        [Newtonsoft.Json.JsonProperty("recipientTypeDetails")]
        public string RecipientTypeDetails { get; set; }

        [Newtonsoft.Json.JsonProperty("onPremRecipientTypeDetails")]
        public string OnPremRecipientTypeDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Create sets only RecipientTypeDetails, so this field and the two other numeric fields
        /// stay null until a caller assigns them. Because they are nullable, an unset value stays
        /// null instead of reading as 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("msExchRecipientTypeDetails")]
        public long? MsExchRecipientTypeDetails { get; set; }

        [Newtonsoft.Json.JsonProperty("msExchRecipientDisplayType")]
        public int? MsExchRecipientDisplayType { get; set; }

        [Newtonsoft.Json.JsonProperty("msExchRemoteRecipientType")]
        public long? MsExchRemoteRecipientType { get; set; }

        public static ConvertToSharedJsonData Create(string recipientTypeDetails)
        {
            return new ConvertToSharedJsonData
            {
                RecipientTypeDetails = recipientTypeDetails,
            };
        }
    }
}
