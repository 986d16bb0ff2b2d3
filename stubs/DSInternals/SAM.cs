// Stand-in for DSInternals.SAM (not served by any registry here): the LSA policy access rights and the DNS domain
// information that the forest-recovery agent writes into the local LSA policy.
using System;
using System.Security.Principal;

namespace DSInternals.SAM
{
    /// <summary>The POLICY_DNS_DOMAIN_INFO values: NetBIOS name, DNS domain and forest names, domain GUID and SID.</summary>
    public class LsaDnsDomainInformation
    {
        public string Name { get; set; }
        public string DnsDomainName { get; set; }
        public string DnsForestName { get; set; }
        public Guid? Guid { get; set; }
        public SecurityIdentifier Sid { get; set; }
    }
}

namespace DSInternals.SAM.Interop
{
    /// <summary>The LSA policy object access rights (ntsecapi.h POLICY_*).</summary>
    [Flags]
    public enum LsaPolicyAccessMask : uint
    {
        ViewLocalInformation = 0x00000001,
        ViewAuditInformation = 0x00000002,
        GetPrivateInformation = 0x00000004,
        TrustAdmin = 0x00000008,
        CreateAccount = 0x00000010,
        CreateSecret = 0x00000020,
        CreatePrivilege = 0x00000040,
        SetDefaultQuotaLimits = 0x00000080,
        SetAuditRequirements = 0x00000100,
        AuditLogAdmin = 0x00000200,
        ServerAdmin = 0x00000400,
        LookupNames = 0x00000800,
        Notification = 0x00001000,
        Read = 0x00020006,
        Write = 0x000207F8,
        Execute = 0x00020801,
        AllAccess = 0x000F0FFF
    }
}
