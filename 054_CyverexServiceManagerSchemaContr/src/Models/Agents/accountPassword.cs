/*
 * Pairs an account name with a password that is flagged Confidential and Encrypted. Both are read
 * and written through GraphObject's GetMember and SetMember rather than backing fields.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class accountPassword : GraphObject
    {
        public string accountName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [Confidential]
        [Encrypted]
        public string password
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
