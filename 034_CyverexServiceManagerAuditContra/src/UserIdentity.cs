namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// A session Id represents a unique pairing of a user and an app that acquires tokens for the user. If the same user signs in to two different applications, each of those instances will result in the creation of a new session Id. 
    /// </summary>
    public class UserIdentity
    {
        /// <summary>
        /// SID | [a-zA-Z0-9-=+/.~_]{16,}* where the string ends with ‘..AQQ.’ (88 scrambled bytes + format bytes)
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Display name and UPN may be empty for some sign-ins; Id is the stable key.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Address as reported by the source, kept as a string so IPv4 and IPv6 both fit.
        /// </summary>
        public string IpAddress { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
