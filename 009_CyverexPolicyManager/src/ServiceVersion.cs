/*
 * Reads the entry assembly's file version once and caches it for later calls; if that version
 * can't be read or parsed, the error is logged and the assembly's own version is used.
 */
namespace Cyverex.PolicyManager
{
    using System;
    using System.Diagnostics;
    using System.Reflection;

    internal static class ServiceVersion
    {
        private static readonly object lockObject = new object();

        private static Version version;

        internal static Version GetServiceVersion()
        {
            if (version == null)
            {
                lock (lockObject)
                {
                    // Checked again under the lock so that only the first of several racing
                    // threads calls GetVersion.
                    if (version == null)
                    {
                        version = GetVersion();
                    }
                }
            }

            return version;
        }

        private static Version GetVersion()
        {
            try
            {
                // The Version constructor throws on a null or malformed FileVersion string, which
                // sends control to the fallback below.
                Version v = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion);

                return v;
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetVersion | ");
            }

            return Assembly.GetEntryAssembly().GetName().Version;
        }
    }
}
