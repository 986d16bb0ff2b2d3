using System;
using System.Management;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The server the service runs on, as the console shows it (IServiceInfo.GetServiceInfo): its name, processor
    /// (model from WMI, cores), installed memory (WMI) and the server id the configuration database keeps.
    /// </summary>
    internal static class ServiceInfoHelper
    {
        public static ServiceInfo GetServiceInfo(DbManager dbManager)
        {
            var info = new ServiceInfo
            {
                Name = Environment.MachineName,
                CpuCores = Environment.ProcessorCount,
                ServerId = dbManager.GetServerId()
            };

            try
            {
                info.CpuModel = (string)ReadWmi("SELECT Name FROM Win32_Processor", "Name");
                info.RamInstalled = Convert.ToInt64(ReadWmi("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory") ?? 0L);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetServiceInfo");
            }

            return info;
        }

        /// <summary>The property of the query's first instance; null when there is none.</summary>
        private static object ReadWmi(string query, string property)
        {
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", query))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    return item[property];
                }
            }

            return null;
        }
    }
}
