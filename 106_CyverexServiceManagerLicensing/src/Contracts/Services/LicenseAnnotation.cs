using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// A result of a license check question.
    /// </summary>
    public class LicenseAnnotation
    {
        /// <summary>
        /// To what path/model this annotation points to.
        /// </summary>
        public string Target { get; set; }
        /// <summary>
        /// Is queried information valid and allowed.
        /// </summary>
        public bool Valid { get; set; }
        /// <summary>
        /// Is this a default mode license.
        /// </summary>
        public bool IsDefault { get; set; }
        /// <summary>
        /// Does this annotation restrict activation of a trial?
        /// </summary>
        public bool TrialDisabled { get; set; }
        /// <summary>
        /// Does this annotation restrict license check?
        /// If true, then other annotations will not filter anything in the combined scope.
        /// </summary>
        public bool NoLicenseCheck { get; set; }
        /// <summary>
        /// Is the path/model readonly.
        /// </summary>
        public bool Readonly { get; set; }
        /// <summary>
        /// Which elements are readonly when the path is target by the annotation.
        /// This is only valid when Readonly is false.
        /// </summary>
        public string[] ReadonlyElements { get; set; }
        /// <summary>
        /// If not readonly, then which elements are writable.
        /// </summary>
        public string[] WritableElements { get; set; }
        /// <summary>
        /// If not readonly, then which elements are not writable.
        /// </summary>
        public string[] DisabledElements { get; set; }
        /// <summary>
        /// Which properties have value limitations.
        /// </summary>
        public propertyValueItem[] Limitations { get; set; }
        /// <summary>
        /// Promotion text for limitation case.
        /// </summary>
        public string PromotionText { get; set; }
    }
}
