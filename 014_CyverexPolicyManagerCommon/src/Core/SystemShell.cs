// Namespace Cyverex.Core.Common.SystemShell, which FreeToolsLicenseInfo names; no part holds it.
namespace Cyverex.Core.Common.SystemShell
{
    /// <summary>
    /// Marks a class whose properties are stored as fields of a SQL row.
    /// </summary>
    public interface ISqlFields
    {
    }

    public static class SubscriptionManager
    {
        /// <summary>
        /// The free tools' product id is not in the sources: declared with no value (null).
        /// </summary>
        public static readonly string FreeToolsProductId;
    }
}
