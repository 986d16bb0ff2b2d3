/*
 * Stores a certificate under id Office365_CertBlob as Base64 of a PFX exported without a password,
 * and parses it back. This format differs from the JSON CertificateDto that
 * ExtSetCertificateDtoExtensions writes under the same id.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class ExtSetCertificateExtensions
    {
        public static ExtSetVal ToExtSetValue(this X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            return new ExtSetVal
            {
                Id = "Office365_CertBlob",
                Val = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, (string)null))
            };
        }

        public static X509Certificate2 FromExtSetValue(this ExtSetVal setting)
        {
            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
            }

            // A blank Val means no certificate and yields null rather than an exception.
            if (!string.IsNullOrWhiteSpace(setting.Val))
            {
                return new X509Certificate2(Convert.FromBase64String(setting.Val));
            }

            return null;
        }
    }
}
