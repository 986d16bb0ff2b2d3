/*
 * An Exchange recipient is a softLink that adds a recipientType string, marked DefaultSet and
 * Computed, stored under the key recipientType.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Exchange
{
    public class exchangeRecipient : softLink
    {
        [DefaultSet]
        [Computed]
        public string recipientType
        {
            get { return GetMember<string>("recipientType"); }
            set
            {
                SetMember(value, "recipientType");
            }
        }
    }
}
