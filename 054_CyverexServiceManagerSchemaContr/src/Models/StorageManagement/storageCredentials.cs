namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents storage credentials
    /// </summary>
    public class storageCredentials : GraphObject
    {
        /// <summary>
        /// The identifier
        /// </summary>
        public string id
        {
            // All three values are plain strings with no validation here; an unset member reads
            // back as null.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The account
        /// </summary>
        public string account
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The key
        /// </summary>
        public string key
        {
            // The key is stored and serialised like any other member of the bag.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
