using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents media metadata
    /// </summary>
    public class mediaMetadata : GraphObject
    {
        /// <summary>
        /// The name
        /// </summary>
        public string name
        {
            // Each property is kept in the graph object's property bag under its own member name,
            // so renaming a property changes its key in the wire format.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The identifier
        /// </summary>
        public string id
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The system identifier
        /// </summary>
        public string systemId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The system name
        /// </summary>
        public string systemName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The creation date time
        /// </summary>
        public DateTime creationDateTime
        {
            // An unset value reads back as the default DateTime rather than null.
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }
    }
}
