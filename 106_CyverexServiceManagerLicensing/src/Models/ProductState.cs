namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// State of the product.
    /// </summary>
    public enum productState
    {
        /// <summary>
        /// Product license has not been authenticated but it is operational.
        /// </summary>
        preActivated = 0,
        /// <summary>
        /// Product license has been activated and authenticated successfully.
        /// </summary>
        valid = 1,
        /// <summary>
        /// Product license has been activated and authentication failed
        /// but product is still operational due to being preauthenticated.
        /// In this case authentication was not communicated with the license
        /// service or their response was invalidated.
        /// </summary>
        invalid = 2,
        /// <summary>
        /// No subscription has been imported yet.
        /// </summary>
        notLicensed = 3,
        /// <summary>
        /// A subscription is imported but its status (expired, overused, ...) restricts the product.
        /// </summary>
        restricted = 4
    }
}
