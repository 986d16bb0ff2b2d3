namespace Cyverex.ServiceManager.Configuration.Contracts
{
    /// <summary>
    /// Identifies a system account credential (local or remote), which the service configuration can use.
    /// </summary>
    public sealed class ManagedSystemCredentials
    {
        /// <summary>
        /// Initializes the instance with the specified arameters.
        /// </summary>
        /// <param name="name">Name of the credentials set. This is used in the service configuration to reference this Credentials.</param>
        /// <param name="disabled">True if the credentials shall be disabled.</param>
        /// <param name="cred">Credential to use to identify.</param>
        public ManagedSystemCredentials(string name, bool disabled, Schema.Contracts.Models.Configuration.connectionCredential cred)
        {
            // Name is stored as given, with no check for null, empty or duplicate values, so
            // callers must ensure it is unique if the service configuration looks credentials up
            // by it.
            Name = name;
            Disabled = disabled;
            // Every setter is private and the class is sealed, so these three values can only be
            // assigned here and stay fixed for the instance's lifetime.
            Credential = cred;
        }

        /// <summary>
        /// True if the credentials shall be disabled.
        /// </summary>
        public bool Disabled { get; private set; }

        /// <summary>
        /// Name of the credentials set. This is used in the service configuration to reference this Credentials.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Credential to use to identify.
        /// </summary>
        public Schema.Contracts.Models.Configuration.connectionCredential Credential { get; private set; }
    }

}
