/*
 * Plain data holder for one directory server: its ids, distinguished names, SID, name, site,
 * creation and modification times, FSMO role, and flags for whether LDAP and GC connections are
 * made or preferred. Every property is freely settable and none is checked, so callers fill it
 * field by field.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class AdController
    {
        public Guid Id { get; set; }

        public bool IsGC { get; set; }

        public string NtdsaDistinguishedName { get; set; }

        public string ServerDistinguishedName { get; set; }

        public string ComputerDistinguishedName { get; set; }

        public string ComputerSid { get; set; }

        public string ComputerId { get; set; }

        public Guid InvocationId { get; set; }

        public string Name { get; set; }

        public string Site { get; set; }

        public bool LdapConnected { get; set; }

        public bool PreferredLdap { get; set; }

        public bool GcConnected { get; set; }

        public bool PreferredGc { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public DateTime ModifiedDateTime { get; set; }

        public bool IsDns { get; set; }

        public ADOperationMasterRole FsmoRole { get; set; }
    }
}
