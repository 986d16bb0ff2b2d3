/*
 * Base for Exchange permission entries: holds the trustee, an exchangeRecipient, under the key
 * trustee and marks it with LookupKey.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Exchange
{
    public class exchangePermissionEntry : GraphObject
    {
        [LookupKey]
        public exchangeRecipient trustee
        {
            get { return GetMember<exchangeRecipient>("trustee"); }
            set
            {
                SetMember(value, "trustee");
            }
        }
    }
}
