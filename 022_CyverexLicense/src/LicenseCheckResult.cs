namespace Cyverex.License {
    /// <summary>
    /// Class LicenseCheckResult.
    /// </summary>
    public class LicenseCheckResult {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="LicenseCheckResult"/> is expired.
        /// </summary>
        /// <value><c>true</c> if expired; otherwise, <c>false</c>.</value>
        public bool Expired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [count exceeded].
        /// </summary>
        /// <value><c>true</c> if [count exceeded]; otherwise, <c>false</c>.</value>
        public bool CountExceeded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is free ware mode].
        /// </summary>
        /// <value><c>true</c> if [is free ware mode]; otherwise, <c>false</c>.</value>
        public bool IsFreeWareMode { get; set; }

        /// <summary>
        /// Gets or sets the active accounts count.
        /// </summary>
        /// <value>The active accounts count.</value>
        public int ActiveAccountsCount { get; set; }

        /// <summary>
        /// Gets or sets the days before expire.
        /// </summary>
        /// <value>The days before expire.</value>
        public int DaysBeforeExpire { get; set; }

        public bool EnfoceShowLicenseDilaog { get; set; }

        /// <summary>
        /// Gets or sets the license.
        /// </summary>
        /// <value>The license.</value>
        public LicenseData License { get; set; }
    }
}
