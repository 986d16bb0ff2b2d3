namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Represents an activation.
    /// </summary>
    public class LicenseActivation
    {
        /// <summary>
        /// Gets or sets the contact details.
        /// </summary>
        public LicenseContacts? Contacts { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public activationState State { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether licesns key is persisted.
        /// </summary>
        public bool KeyPersisted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether trial is available for current version.
        /// </summary>
        /// <remarks>
        /// Trial is limited to only the latest version.
        /// </remarks>
        public bool TrialAvaiable { get; set; }
    }
}
