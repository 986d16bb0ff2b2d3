/*
 * Holds one agent secret as a key together with a salt and a hash, all stored as strings. It
 * declares no constructor, so it sets no object type.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentSecret : GraphObject
    {
        public string key
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string salt
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string hash
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
