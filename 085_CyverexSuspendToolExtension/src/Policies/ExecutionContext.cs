/*
 * Gathers the selected directory object's path, class, server, GUID and DN at construction, and
 * hands policies their configuration and connection. The constructor binds to the object to read
 * its GUID and distinguishedName, so it needs a working connection and throws if that bind or read
 * fails.
 */
using System;
using System.Collections.Generic;
using Cyverex.SuspendTool.Extension.AD;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class ExecutionContext : IExecutionContext
    {
        private IList<PolicyConfig> _lsitPolicyConfig;

        private ExtensionContext _context;

        public ExecutionContext(ExtensionContext context, IList<PolicyConfig> lsitPolicyConfig)
        {
            _context = context;   
            _lsitPolicyConfig = lsitPolicyConfig;

            InitialObjectAdsPath = context.GetObjectPath();
            ObjectAdsPath = InitialObjectAdsPath;

            ObjectClass = context.GetObjecClass();
            string server, domain;
            // The domain output is not kept, and only the server is stored.
            context.GetSelectedObjectServerDomainInfo(out server, out domain);
            
            Server = server;

            using (System.DirectoryServices.DirectoryEntry entry = context.GetConnectionManager().CreateDirectoryEntry(ObjectAdsPath, true))
            {
                ObjectGuid = entry.Guid;
                RawDN = (string)entry.Properties["distinguishedName"].Value;
            }
        }

        public string Server { get; set; }

        public string ObjectClass { get; set; }

        public string InitialObjectAdsPath { get; set; }

        /// <summary>
        /// Starts equal to InitialObjectAdsPath, and it is the path that
        /// CleanupGroupMembershipPolicy binds to.
        /// </summary>
        public string ObjectAdsPath { get; set; }

        public Guid ObjectGuid { get; set; }

        public string RawDN { get; set; }

        public ConnectionManager ConnectionManager
        {
            get
            {
                return _context.GetConnectionManager();
            }
        }

        /// <summary>
        /// Returns the first config whose runtime type equals the requested type exactly, so an
        /// instance of a subclass does not match. It returns null when none matches, which
        /// CleanupGroupMembershipPolicy treats as a failure.
        /// </summary>
        public PolicyConfig GetPolicyConfig(Type policyConfigType)
        {
            PolicyConfig policyConfig = null;
            foreach (PolicyConfig item in _lsitPolicyConfig)
            {
                if (item.GetType() == policyConfigType)
                {
                    policyConfig = item;
                    break;
                }
            }

            return policyConfig;
        }
    }
}
