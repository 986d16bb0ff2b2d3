using System;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.PolicyManager.Common.Certificates
{
    public static class CertUtils
    {
        /// <summary>
        /// A certificate is expired once its NotAfter (local time) has passed.
        /// </summary>
        public static bool IsExpired(X509Certificate2 cert)
        {
            return cert.NotAfter < DateTime.Now;
        }
    }
}
