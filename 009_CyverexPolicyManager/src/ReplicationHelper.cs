using System;
using System.ServiceModel;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Replication runs between services of one version only: the subscriber sends its version with each request
    /// and the publisher refuses another.
    /// </summary>
    internal static class ReplicationHelper
    {
        internal static Version GetCurrentVersion()
        {
            return ServiceVersion.GetServiceVersion();
        }

        /// <summary>
        /// Throws the fault a subscriber of another version gets (the message names this service's version).
        /// </summary>
        internal static void EnsureSubscriberTheSameVersion(string subscriberVersion)
        {
            Version version;
            if (!Version.TryParse(subscriberVersion, out version) || version != GetCurrentVersion())
            {
                PolicyManagerWindowsService.GetLog().Trace("EnsureSubscriberTheSameVersion: subscriber version '{0}', service version '{1}'", subscriberVersion, GetCurrentVersion());
                throw new FaultException(string.Format(Resource.LegacySubscriberError, GetCurrentVersion()));
            }
        }
    }
}
