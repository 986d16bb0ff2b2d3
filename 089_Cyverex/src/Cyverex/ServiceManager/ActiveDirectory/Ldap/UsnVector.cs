namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// USN values are cached on a domain controller to support incremental replication and, at the LDAP level, internal bookkeeping. 
    /// Directory service (DS) sub-systems internal code is based on the concept of incremental replication of directory changes. 
    /// DS code uses USNs to determine the logical order of changes, detect the conditions for update conflicts, and retrieve directory changes since a specific point in time.
    /// </summary>
    public class UsnVector
    {
        /// <summary>
        /// Highest object USN seen; the cookie's ToString shows it next to the property USN.
        /// </summary>
        public ulong UsnHighObjUpdate { get; set; }

        public ulong UsnReserved { get; set; }

        public ulong UsnHighPropUpdate { get; set; }

        public override string ToString()
        {
            return $"ObjUpdate: {UsnHighObjUpdate} PropUpdate: {UsnHighPropUpdate}";
        }
    }
}
