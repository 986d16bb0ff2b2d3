namespace Cyverex.ServiceManager.Authentication.Contracts.Models
{
    /// <summary>
    /// Authentication providers supported
    /// </summary>
    public enum IdentitySource
    {
        /// <summary>
        /// Unknown is the first member, so a new Identity's IdentitySource is Unknown until it is
        /// set.
        /// </summary>
        Unknown,
        Windows,
        Azure,
        Agent
    }
}
