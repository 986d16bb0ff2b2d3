using System;
using ContractSchema = Cyverex.ServiceManager.Schema.Contracts;
namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Describes product license information like for example the
    /// expiration date.
    /// </summary>
    public class ProductLicenseInfo
    {
        /// <summary>
        /// Activation state.
        /// </summary>
        public productState State { get; set; }
        /// <summary>
        /// This is the product ID. In our case it has to match with the
        /// PFX file that is used for the product license.
        /// </summary>
        public string ProductId { get; set; }
        /// <summary>
        /// For products such as MIM, which include multiple other products,
        /// this is used to determine which products are included.
        /// </summary>
        public string[] IncludedProductIds { get; set; }
        /// <summary>
        /// Denotes the different tiers of the license that are available.
        /// </summary>
        public ContractSchema.Models.Licensing.licenseTier[] Tiers { get; set; }
        /// <summary>
        /// What kind of license this is. Freeware, trial or commercial.
        /// </summary>
        public ContractSchema.Models.Licensing.subscriptionType? LicenseType { get; set; }
        /// <summary>
        /// Licensing status.
        /// In case of freeware the license can be switched to the commercial
        /// or trial license.
        /// </summary>
        public ContractSchema.Models.Licensing.subscriptionStatus? LicenseStatus { get; set; }
        /// <summary>
        /// Expiration date for the license feature.
        /// </summary>
        public DateTime? ExpirationDateTime { get; set; }
        /// <summary>
        /// Is license expired?
        /// </summary>
        public bool IsExpired => LicenseStatus == ContractSchema.Models.Licensing.subscriptionStatus.expired;
        /// <summary>
        /// Is the product activated by license.
        /// </summary>
        public bool IsActivated => State != productState.preActivated;
        /// <summary>
        /// What was the last report time stamp sent to Cyverex.
        /// </summary>
        public DateTime? LastReportTime { get; set; }
        /// <summary>
        /// Is trial available.
        /// </summary>
        public bool TrialAvailable { get; set; }
        /// <summary>
        /// Gets value whether product state is valid.
        /// </summary>
        public bool IsValidProductState
        {
            // A state counts as valid in three cases, checked in this order: a successful
            // activation, a failed authentication that is still in the limitation subscription
            // status, or an unexpired pre-activated (freeware) product. Anything else is invalid.
            get
            {
                // Activated and authenticated is valid regardless of subscription status, even
                // when expired.
                if (State == productState.valid)
                    return true;
                // An invalid authentication is tolerated only while the subscription status is
                // limitation; any other status, including null, falls through to false.
                if (State == productState.invalid && LicenseStatus == ContractSchema.Models.Licensing.subscriptionStatus.limitation)
                    return true;
                //pre activated and not expired - valid freeware
                if (State == productState.preActivated && !IsExpired)
                    return true;
                // Reached by an expired pre-activated product and by an invalid state outside
                // limitation.
                return false;
            }
        }
    }
}
