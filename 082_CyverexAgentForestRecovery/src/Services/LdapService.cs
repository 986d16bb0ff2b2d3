using System.DirectoryServices;
using System.Security.Principal;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery.Services
{
    /// <summary>
    /// This domain controller's directory over LDAP (LdapConfig.LdapServer, the local DC): the
    /// rootDSE, its NTDS Settings (DSA) object and its options (global catalog, replication), the
    /// RID pool and the FSMO role owners. Attribute names come from LdapConfig.Attributes.
    /// </summary>
    public class LdapService : ILdapService
    {
        private readonly ILog _log;
        private readonly LdapConfig _config;

        public LdapService(ILog log, IOptions<LdapConfig> options)
        {
            _log = log;
            _config = options.Value;
        }

        private LdapAttributes Attributes => _config.Attributes;

        public IDirectoryEntry GetRootDSE()
        {
            return GetDirectoryEntry(_config.KnownDn.RootDSE);
        }

        public IDirectoryEntry GetDsaEntry()
        {
            return GetDirectoryEntry(GetDsaDn());
        }

        public string GetDsaDn()
        {
            return GetRootProperty(Attributes.DsServiceName);
        }

        /// <summary>
        /// The entry at the given distinguished name on the configured server.
        /// </summary>
        public IDirectoryEntry GetDirectoryEntry(string path)
        {
            return new DirectoryEntryProxy($"{_config.LdapServer.TrimEnd('/')}/{path}", _log);
        }

        public string GetRootProperty(string name)
        {
            using var root = GetRootDSE();
            return root.GetProperty<string>(name);
        }

        public IDirectoryEntry GetDomainEntry()
        {
            return GetDirectoryEntry(GetRootProperty(Attributes.DefaultNC));
        }

        /// <summary>
        /// The DNS name of the domain, from its naming context (DC=corp,DC=local gives corp.local).
        /// </summary>
        public string GetDomainName()
        {
            var defaultNC = GetRootProperty(Attributes.DefaultNC);
            return string.Join(".", defaultNC.Split(',')
                .Select(part => part.Trim())
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(3)));
        }

        /// <summary>
        /// Makes the DSA a global catalog; with enableRepl its inbound and outbound replication
        /// are enabled as well.
        /// </summary>
        public void SetGC(string dsaDn, bool enableRepl)
        {
            var options = GetOptions(dsaDn) | DsaOptions.IS_GC;
            if (enableRepl)
            {
                options &= ~(DsaOptions.DISABLE_INBOUND_REPL | DsaOptions.DISABLE_OUTBOUND_REPL);
            }
            SetOptions(dsaDn, options);
        }

        /// <summary>
        /// Removes the global catalog from the DSA; with disableRepl its inbound and outbound
        /// replication are disabled as well.
        /// </summary>
        public void ResetGC(string dsaDn, bool disableRepl)
        {
            var options = GetOptions(dsaDn) & ~DsaOptions.IS_GC;
            if (disableRepl)
            {
                options |= DsaOptions.DISABLE_INBOUND_REPL | DsaOptions.DISABLE_OUTBOUND_REPL;
            }
            SetOptions(dsaDn, options);
        }

        public bool IsGC(string dsaDn)
        {
            return GetOptions(dsaDn).HasFlag(DsaOptions.IS_GC);
        }

        /// <summary>
        /// Raises rIDAvailablePool of the domain's RID Manager by incrementValue and returns the new
        /// lower bound of the pool (the low part of the value).
        /// </summary>
        public int IncrementRidPool(int incrementValue)
        {
            string ridManagerDn;
            using (var domain = GetDomainEntry())
            {
                ridManagerDn = domain.GetProperty<string>(Attributes.RIDManagerReference);
            }

            using var ridManager = GetDirectoryEntry(ridManagerDn);
            var pool = ridManager.GetProperty<IADsLargeInteger>(Attributes.RIDAvailablePool);
            var value = ((long)pool.HighPart << 32) | (uint)pool.LowPart;
            var newValue = value + incrementValue;
            _log.Info($"rIDAvailablePool {value} -> {newValue}");
            ridManager.SetProperty(Attributes.RIDAvailablePool, newValue);
            ridManager.Commit();
            return (int)(newValue & 0xFFFFFFFF);
        }

        /// <summary>
        /// Writes the domain's SID to the rootDSE's invalidateRidPool operation, so this DC drops
        /// its current RID pool and takes a new one.
        /// </summary>
        public void InvalidateRidPool()
        {
            byte[] domainSid;
            using (var domain = GetDomainEntry())
            {
                domainSid = domain.GetProperty<byte[]>(Attributes.ObjectSid);
            }
            _log.Info($"Invalidating RID pool of {new SecurityIdentifier(domainSid, 0)}");

            using var root = GetRootDSE();
            root.SetProperty(Attributes.InvalidateRidPool, domainSid);
            root.Commit();
        }

        /// <summary>
        /// Makes this DC's DSA the owner of the role held by the object with the given
        /// distinguished name (its fsmoRoleOwner).
        /// </summary>
        public void SeizeRoleOwnership(string role)
        {
            var dsaDn = GetDsaDn();
            _log.Info($"Seizing {role} for {dsaDn}");
            using var roleEntry = GetDirectoryEntry(role);
            roleEntry.SetProperty(Attributes.FsmoRoleOwner, dsaDn);
            roleEntry.Commit();
        }

        private DsaOptions GetOptions(string dsaDn)
        {
            using var dsa = GetDirectoryEntry(dsaDn);
            var value = dsa.GetProperty<object>(Attributes.Options);
            return (DsaOptions)Convert.ToInt32(value ?? 0);
        }

        private void SetOptions(string dsaDn, DsaOptions options)
        {
            _log.Info($"DSA options of {dsaDn} = {options}");
            using var dsa = GetDirectoryEntry(dsaDn);
            dsa.SetProperty(Attributes.Options, (int)options);
            dsa.Commit();
        }
    }
}
