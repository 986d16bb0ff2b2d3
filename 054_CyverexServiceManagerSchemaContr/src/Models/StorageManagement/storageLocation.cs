namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents storage location
    /// </summary>
    public class storageLocation : GraphObject
    {
        /// <summary>
        /// The identifier
        /// </summary>
        public string id
        {
            // Location, account and key are independent strings; nothing here requires them to be
            // set together.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The path
        /// </summary>
        public string path
        {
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
            // An unset key reads back as null.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
