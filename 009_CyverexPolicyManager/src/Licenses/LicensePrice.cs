using System.Collections.Generic;

namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// Defines the <see cref="LicensePrice" />
    /// </summary>
    public sealed class LicensePrice
    {
        #region Fields

        /// <summary>
        /// Defines the Id
        /// </summary>
        public string Id;

        /// <summary>
        /// Defines the Value
        /// </summary>
        public double Value;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="LicensePriceGroup" />
    /// </summary>
    public class LicensePriceGroup
    {
        #region Fields

        /// <summary>
        /// Defines the Country
        /// </summary>
        public string Country;

        /// <summary>
        /// Defines the Currency
        /// </summary>
        public string Currency;

        /// <summary>
        /// Defines the Items
        /// </summary>
        public Dictionary<string, double> Items;

        #endregion Fields
    }
}
