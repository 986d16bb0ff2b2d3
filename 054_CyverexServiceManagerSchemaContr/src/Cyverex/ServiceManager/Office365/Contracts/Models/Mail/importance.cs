namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    /// <summary>
    /// Mail priority
    /// </summary>
    public enum importance
    {
        /// <summary>
        /// Numeric values are fixed; stored or serialized numbers rely on them.
        /// </summary>
        low = 0,
        normal = 1,
        high = 2,
    }
}
