/*
 * Saves a mailbox's earlier forwarding address and SMTP forwarding address, together with a
 * forward mode, as one JSON payload.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class SetForwardMailJsonData : ValueJsonData<SetForwardMailJsonData>
    {
        [Newtonsoft.Json.JsonProperty("oldForwardingAddress")]
        public string OldForwardingAddress
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("oldForwardingSmtpAddress")]
        public string OldForwardingSmtpAddress
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("ForwardMode")]
        public string ForwardMode
        {
            get;
            set;
        }

        /// <summary>
        /// The mode comes first, then the two old addresses in declaration order, and null
        /// addresses are stored as null. The ForwardMode key is capitalized while the address keys
        /// are camel case.
        /// </summary>
        public static SetForwardMailJsonData Create(string forwardMode, string oldForwardingAddress,
            string oldForwardingSmtpAddress)
        {
            return new SetForwardMailJsonData
            {
                ForwardMode = forwardMode, 
                OldForwardingAddress = oldForwardingAddress, 
                OldForwardingSmtpAddress = oldForwardingSmtpAddress
            };
        }


    }
}
