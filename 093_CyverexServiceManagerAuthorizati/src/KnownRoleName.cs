namespace Cyverex.ServiceManager.Authorization.Contracts
{
    /// <summary>
    /// A list of known role names.
    /// </summary>
    public class KnownRoleName
    {
        #region Constants.

        /// <summary>
        /// Administrators.
        /// </summary>
        public const string GuardinAdmins = "Global Administrators";

        #endregion
    }
}
