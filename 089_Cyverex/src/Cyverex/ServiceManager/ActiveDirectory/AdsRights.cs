using System;
using System.DirectoryServices;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    /// <summary>
    /// Access rights that the domain audit entry (the SACL ACE of <see cref="Policies.DomainAuditPolicy"/>) audits.
    /// </summary>
    [Flags]
    internal enum AdsRights
    {
        AUDIT_READ = ActiveDirectoryRights.ReadProperty,
        AUDIT_WRITE = ActiveDirectoryRights.WriteProperty
    }
}
