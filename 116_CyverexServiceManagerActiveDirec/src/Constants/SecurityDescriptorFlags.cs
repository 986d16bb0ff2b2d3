using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    /// <summary>
    ///     The available flags to filter a <see cref="System.DirectoryServices.ActiveDirectorySecurity"/>.
    /// </summary>
    [Flags]
    public enum SecurityDescriptorFlags
    {
        /// <summary>
        /// Sections combine as bits, for example Owner | Dacl = 0x5, and None (0) selects no
        /// section.
        /// </summary>
        None = 0x0,
        Owner = 0x1,
        Group = 0x2,
        Dacl = 0x4,
        Sacl = 0x8,
    }
}
