using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.Certificates
{
    public static class CertUtils
    {
        /// <summary>
        /// A certificate store named as PowerShell's certificate drive names it: cert:\&lt;location&gt;\&lt;store&gt;
        /// (e.g. cert:\localmachine\my).
        /// </summary>
        public sealed class CertStore
        {
            public StoreLocation Location { get; private set; }

            public string Name { get; private set; }

            public static CertStore Parse(string path)
            {
                if (path == null) throw new ArgumentNullException(nameof(path));

                var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 || !string.Equals(parts[0], "cert:", StringComparison.OrdinalIgnoreCase)
                    || !Enum.TryParse(parts[1], true, out StoreLocation location))
                {
                    throw new FormatException($"Not a certificate store path: '{path}'");
                }

                return new CertStore { Location = location, Name = parts[2] };
            }

            public override string ToString()
            {
                return $@"cert:\{Location}\{Name}";
            }

            internal X509Store Open(OpenFlags flags)
            {
                var store = new X509Store(Name, Location);
                store.Open(flags);
                return store;
            }
        }

        /// <summary>
        /// A certificate is expired once its NotAfter (local time) has passed.
        /// </summary>
        public static bool IsExpired(X509Certificate2 cert)
        {
            return cert.NotAfter < DateTime.Now;
        }

        /// <summary>
        /// The store's certificate with that thumbprint, or null.
        /// </summary>
        public static X509Certificate2 FindCertificateByThumbprint(CertStore certStore, string thumbprint)
        {
            using (var store = certStore.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly))
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", string.Empty), false)
                    .OfType<X509Certificate2>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Of the store's certificates whose subject names the subject, the unexpired one with a private key that runs
        /// longest; null when there is none.
        /// </summary>
        public static X509Certificate2 FindCertificateBySubject(CertStore certStore, string subject)
        {
            using (var store = certStore.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly))
            {
                return store.Certificates.Find(X509FindType.FindBySubjectName, subject, false)
                    .OfType<X509Certificate2>()
                    .Where(c => c.HasPrivateKey && !IsExpired(c))
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// A self-signed server certificate (CN=subject, RSA 2048, SHA-256, five years) whose private key is kept in
        /// the key set of the store's location, so that it can be installed there and bound to a port; null when it
        /// cannot be made.
        /// </summary>
        public static X509Certificate2 CreateSSCert(CertStore certStore, string subject)
        {
            try
            {
                using (var rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=" + subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                    using (var ephemeral = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5)))
                    {
                        var keySet = certStore.Location == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet;
                        return new X509Certificate2(ephemeral.Export(X509ContentType.Pfx), (string)null,
                            keySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.GetLog().Error(ex, "CertUtils.CreateSSCert: {0} in {1}", subject, certStore);
                return null;
            }
        }

        /// <summary>
        /// Adds the certificate to the store.
        /// </summary>
        public static void InstallCertificate(CertStore certStore, X509Certificate2 cert)
        {
            using (var store = certStore.Open(OpenFlags.ReadWrite))
            {
                store.Add(cert);
            }
        }
    }
}
