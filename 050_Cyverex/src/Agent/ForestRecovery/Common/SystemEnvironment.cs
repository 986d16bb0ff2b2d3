/*
 * Collects the host name, a system identifier and the OS version once, when the object is built,
 * and logs them; the values do not change afterwards.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using DeviceId;
using log4net;
using System;
using System.Management.Automation;
using System.Net;
using System.Net.NetworkInformation;

namespace Cyverex.Agent.ForestRecovery.Common
{
    public partial class SystemEnvironment : ISystemEnvironment
    {
        private readonly IRegistry registry;
        public SystemEnvironment(ILog logger,IRegistry registry)
        {
            Init(logger);
            this.registry = registry;
        }

        public string HostName { get; private set; }

        public string SystemId { get; private set; }

        public string OsVersion { get; private set; }

        /// <summary>
        /// The registry field is still unassigned while this runs.
        /// </summary>
        private void Init(ILog logger)
        {
            HostName = GetHostName();
            SystemId = GetSystemId(logger);
            OsVersion = Environment.OSVersion.Version.ToString();

            logger.Info($"Host: {HostName} ID: {SystemId} OS: {OsVersion}");
        }

        /// <summary>
        /// Appends the IP domain suffix unless the DNS name already ends with it, so dc01 with
        /// domain corp.local gives dc01.corp.local. Falls back to the machine name if the result is
        /// empty.
        /// </summary>
        private static string GetHostName()
        {
            var result = Dns.GetHostName();
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrEmpty(domain))
            {
                domain = "." + domain;

                // Check, if the hostname is already a FQDN
                if (!result.EndsWith(domain)) result += domain;
            }
            if (!string.IsNullOrEmpty(result))
                return result;

            return Environment.MachineName;
        }

    }
}
