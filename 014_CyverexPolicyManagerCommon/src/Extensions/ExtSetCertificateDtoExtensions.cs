/*
 * Converts certificate settings between X509Certificate2 objects, raw bytes or UI values and the
 * ExtSetVal with id Office365_CertBlob, whose Val holds a CertificateDto serialized as JSON. Only
 * the overload that takes an X509Certificate2 stores the certificate itself: it exports a PFX
 * protected by a freshly generated random password and stores that password, passed through
 * DiffieHellman.EcDiffieHellman, as Key. FromExtSetValFromUI goes the other way, passing Key
 * through DiffieHellman.DcDiffieHellman and using the result as the PFX password. The other
 * builders store only the thumbprint and metadata with Value null, which FromExtSetValFromUI turns
 * into null.
 */
using Cyverex.PolicyManager.Common.Certificates;
using Cyverex.PolicyManager.Common.Model;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class ExtSetCertificateDtoExtensions
    {
        /// <summary>
        /// Returns false instead of throwing for blank input or any deserialization exception,
        /// leaving certificateDto null in both cases.
        /// </summary>
        public static bool TryDeserialize(string value, out CertificateDto certificateDto)
        {
            certificateDto = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                certificateDto = JsonConvert.DeserializeObject<CertificateDto>(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike TryDeserialize, lets Newtonsoft exceptions for malformed JSON propagate to the
        /// caller.
        /// </summary>
        public static CertificateDto Deserialize(string value) => JsonConvert.DeserializeObject<CertificateDto>(value);

        /// <summary>
        /// Produces the cleared setting: the same id with an empty Val, which FromExtSetValFromUI
        /// maps to null.
        /// </summary>
        public static ExtSetVal GetExtSetValFromUIEmpty() =>
            new ExtSetVal
            {
                Id = "Office365_CertBlob",
                Val = string.Empty
            };

        /// <summary>
        /// The thumbprint serves as both Key and DisplayValue, and no certificate bytes are stored.
        /// </summary>
        public static ExtSetVal ToExtSetValFromUI(string thumbprint, DateTime? expires, bool isExpired, bool isSSCert) =>
            new ExtSetVal
            {
                Id = "Office365_CertBlob",
                Val = JsonConvert.SerializeObject(new CertificateDto
                {
                    Key = thumbprint,
                    DisplayValue = thumbprint,
                    Expires = expires,
                    IsExpired = isExpired,
                    Value = null,
                    IsSSCertificate = isSSCert
                })
            };

        public static ExtSetVal ToExtSetValFromUI(this X509Certificate2 cert, bool isSSCert)
        {
            // A new 16-character password is generated on every call, so two exports of the same
            // certificate yield different Key and Value.
            var passwordPlainText = GenerateRandomString(16);

            return new ExtSetVal
            {
                Id = "Office365_CertBlob",
                Val = JsonConvert.SerializeObject(new CertificateDto
                {
                    Key = DiffieHellman.EcDiffieHellman(passwordPlainText),
                    DisplayValue = cert.Thumbprint,
                    Expires = cert.NotAfter,
                    IsExpired = CertUtils.IsExpired(cert),
                    Value = cert.Export(X509ContentType.Pfx, passwordPlainText),
                    IsSSCertificate = isSSCert
                })
            };
        }

        public static X509Certificate2 FromExtSetValFromUI(this ExtSetVal extSetVal)
        {
            if (extSetVal == null || string.IsNullOrWhiteSpace(extSetVal.Val)) return null;
            var certificateDto = ExtSetCertificateDtoExtensions.Deserialize(extSetVal.Val);
            if (string.IsNullOrWhiteSpace(certificateDto.Key) || certificateDto.Value == null) return null;
            var dcKey = DiffieHellman.DcDiffieHellman(certificateDto.Key);
            // Exportable lets the private key be exported again from the rebuilt certificate.
            var x509 = new X509Certificate2(certificateDto.Value, dcKey, X509KeyStorageFlags.Exportable);
            return x509;
        }

        public static ExtSetVal ToExtSetVal(byte[] raw, bool isSSCert)
        {
            // Parses raw only to read the thumbprint, expiry and expired state; the bytes
            // themselves are not kept.
            var x509 = new X509Certificate2(raw);
            return new ExtSetVal
            {
                Id = "Office365_CertBlob",
                Val = JsonConvert.SerializeObject(new CertificateDto
                {
                    Key = x509.Thumbprint,
                    DisplayValue = x509.Thumbprint,
                    Expires = x509.NotAfter,
                    IsExpired = CertUtils.IsExpired(x509),
                    Value = null,
                    IsSSCertificate = isSSCert
                })
            };
        }

        private static string GenerateRandomString(int length)
        {
            var chars = "abcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_-+=";
            var stringBuilder = new StringBuilder();
            using (var rng = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < length; i++)
                {
                    byte[] randomBytes = new byte[4];
                    rng.GetBytes(randomBytes);
                    int index = Math.Abs(BitConverter.ToInt32(randomBytes, 0)) % chars.Length;
                    stringBuilder.Append(chars[index]);
                }
            }

            return stringBuilder.ToString();
        }
    }
}
