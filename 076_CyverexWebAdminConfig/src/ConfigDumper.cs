using System;
using Microsoft.Web.Administration;

namespace Cyverex.WebAdminConfig
{
    /// <summary>
    /// Writes the IIS configuration the tool works on (application pools, sites and their applications) to the log,
    /// so that a failed setup can be read afterwards from the log alone.
    /// </summary>
    public static class ConfigDumper
    {
        public static void DumpConfig()
        {
            var log = Registrator.GetLog();
            try
            {
                using (var serverManager = new ServerManager())
                {
                    foreach (var pool in serverManager.ApplicationPools)
                    {
                        log.Info("IIS application pool '{0}': runtime {1}, pipeline {2}, idle timeout {3}",
                            pool.Name, pool.ManagedRuntimeVersion, pool.ManagedPipelineMode, pool.ProcessModel.IdleTimeout);
                    }
                    foreach (var site in serverManager.Sites)
                    {
                        log.Info("IIS site {0} '{1}'", site.Id, site.Name);
                        foreach (var application in site.Applications)
                        {
                            log.Info("IIS site '{0}' application '{1}': pool '{2}'", site.Name, application.Path, application.ApplicationPoolName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "DumpConfig");
            }
        }
    }
}
