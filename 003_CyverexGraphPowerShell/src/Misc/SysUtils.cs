/*
 * Replaces the process-wide server certificate validation callback with one that accepts every
 * certificate.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.Graph.PowerShell.Misc
{
    /// <summary>
    /// System's useful utilities.
    /// </summary>
    public static class SysUtils
    {
        public static void DisableCertificateValidation()
        {
            // The callback is set on ServicePointManager, so it applies to connections made after
            // this call anywhere in the application domain.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
        }
    }
}
