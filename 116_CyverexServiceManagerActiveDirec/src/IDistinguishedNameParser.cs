namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Parse distinguished names.
    /// </summary>
    public interface IDistinguishedNameParser
    {
        /// <summary>
        /// Get parent distinguished name.
        /// </summary>
        /// <param name="distinguishedName">Child distinguished name.</param>
        /// <returns>Parent distinguished name.</returns>
        public string GetParent(string distinguishedName);

        /// <summary>
        /// Returns the RDN of a given distinguished name.
        /// </summary>
        /// <param name="distinguishedName">String distinguished name.</param>
        /// <returns>RDN of the given distinguished name.</returns>
        public string GetRDN(string distinguishedName);

        /// <summary>
        /// Replace the parent of a given distinguished name.
        /// </summary>
        /// <param name="distinguishedName">Distinguished name.</param>
        /// <param name="parentDistinguishedName">New parent distinguished name.</param>
        /// <returns>Modified distinguished name.</returns>
        public string ChangeParent(string distinguishedName, string parentDistinguishedName);

        /// <summary>
        /// Return the LDAP location of a given distinguished name. AD restricts us to return upto the partition name.
        /// </summary>
        /// <param name="distinguishedName">Object DN.</param>
        /// <returns>LDAP like location of object DN.</returns>
        public string GetObjectLocation(string distinguishedName);
    }
}
