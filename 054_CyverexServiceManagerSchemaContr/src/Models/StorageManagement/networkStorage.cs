using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents network storage
    /// </summary>
    public class networkStorage : fileStorage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="networkStorage"/> class.
        /// </summary>
        public networkStorage()
        {
            // Setting the object type here makes every new instance carry this type name,
            // overriding whatever the file storage base assigns.
            objectType = "cyverex.graph.networkStorage";
        }

        /// <summary>
        /// Gets or sets the credential.
        /// </summary>
        /// <value>
        /// The credential.
        /// </value>
        public passwordCredential credential
        {
            get
            {
                // The credential is held as a nested graph object in the property bag and is
                // serialised with the storage description.
                return GetMember<passwordCredential>();
            }
            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [cloud storage].
        /// </summary>
        /// <value>
        /// <c>true</c> if [cloud storage]; otherwise, <c>false</c>.
        /// </value>
        public bool cloudStorage
        {
            get
            {
                // Value types are boxed before storing; an unset flag reads back as false.
                return GetMember<bool>();
            }
            set
            {
                SetMember((object)value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the target endpoint can be managed using WebApi protocal directly
        /// </summary>
        /// <value>
        /// <c>true</c> if can be managed using WebApi protocal directly; otherwise, <c>false</c>.
        /// </value>
        public bool useWebApi
        {
            get
            {
                // When unset this reads as false, so an endpoint only counts as manageable over
                // the web API once the flag is set to true.
                return GetMember<bool>();
            }
            set
            {
                SetMember((object)value);
            }
        }
    }
}
