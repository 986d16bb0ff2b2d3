using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// Represents a current down-level DC at the point the DirSync search message is constructed
    /// </summary>
    public struct UptodateCursor
    {
        /// <summary>
        /// Unique identifier of a replica. This GUID is different from the domain and site GUIDs.
        /// </summary>
        public Guid DsaId { get; set; }
        /// <summary>
        /// The usnHighPropUpdate value indicates the primary objects replicated. This value is used to keep track of the object changes based on the properties of the object.
        /// </summary>
        public ulong UsnHighPropUpdate { get; set; }

        /// <summary>
        /// Diagnostic text only, shown by the vector's ToString.
        /// </summary>
        public override string ToString()
        {
            return $"DSA: {DsaId} PropUpdate: {UsnHighPropUpdate}";
        }
    }
}
