/*
 * Describes a scheduled add or remove of a member as a small JSON record: ToXml writes compact
 * JSON and FromXml parses that JSON back.
 */
using Newtonsoft.Json;
using System;

namespace Cyverex.PolicyManager.Common
{
    public static class ScheduledOperationType
    {
        /// <summary>
        /// Each value equals its own field name, so AddMember holds the string "AddMember".
        /// </summary>
        public static string AddMember = nameof(AddMember);
        public static string RemoveMember = nameof(RemoveMember);
    }

    public class ScheduleOperationInfo
    {
        [JsonProperty("type")]
        public string               Type    { get; set; }
        [JsonProperty("date")]
        public DateTime?            Date    { get; set; }
        [JsonProperty("ticketN")]
        public string               TicketN    { get; set; }
        public ScheduledOperationMemberData  Member  { get; set; }

        public string ToXml()
        {
            // Null properties are left out, so an unset Date, TicketN or Member is absent rather
            // than written as null; dates are written in ISO 8601.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat
            };
            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }

        public static ScheduleOperationInfo FromXml(string xml)
        {
            // Null, empty or whitespace-only input yields null instead of an exception; other
            // malformed text still throws from the JSON reader.
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            return JsonConvert.DeserializeObject<ScheduleOperationInfo>(xml);
        }
    }

    public class ScheduledOperationMemberData
    {
        public string id { get; set; }
        public string text { get; set; }
        public string upn { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }
}
