/*
 * Wraps a 3072-bit RSA key for PKCS#1 v1.5 encryption, exchanging the public half as a JSON Web
 * Key with Base64Url-encoded modulus and exponent.
 */
using System;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.Security
{
    public class Rsa : IDisposable
    {
        public const int KeyLength = 3072;
        private bool disposed;
        private RSA rsa;

        /// <summary>
        /// Private so that instances come only from the new-key constructor or FromPubKey.
        /// </summary>
        private Rsa(RSA rsa)
        {
            this.rsa = rsa;
        }

        public Rsa()
            : this(RSA.Create(KeyLength))
        {
        }

        public JsonWebKey GetPubKey()
        {
            // ExportParameters(false) leaves out the private values, so the JWK carries only n and
            // e plus keySize.
            var jwk = ToJWK(rsa.ExportParameters(false));
            jwk.keySize = rsa.KeySize;
            return jwk;
        }

        /// <summary>
        /// The result holds only the public key, so it can Encrypt but Decrypt will throw.
        /// </summary>
        public static Rsa FromPubKey(JsonWebKey pubKey)
        {
            var parameters = ParametersFromPubKey(pubKey);
            var rsa = RSA.Create(KeyLength);
            rsa.ImportParameters(parameters);
            return new Rsa(rsa);
        }

        public byte[] Encrypt(byte[] data)
        {
            return rsa.Encrypt(data, RSAEncryptionPadding.Pkcs1);
        }

        public byte[] Decrypt(byte[] data)
        {
            return rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1);
        }

        private static RSAParameters ParametersFromPubKey(JsonWebKey webKey)
        {
            if (webKey == null)
            {
                throw new ArgumentNullException(nameof(webKey));
            }
            var p = new RSAParameters();
            p.Modulus = Base64Url.FromString(webKey.n);
            p.Exponent = Base64Url.FromString(webKey.e);
            // Only a 384-byte modulus passes, since 384 × 8 = 3072; a 256-byte modulus gives 2048
            // and throws.
            if (p.Modulus.Length * 8 != KeyLength)
            {
                throw new InvalidOperationException("keySize");
            }
            return p;
        }

        private static JsonWebKey ToJWK(RSAParameters parameters)
        {
            return new JsonWebKey()
            {
                n = Base64Url.ToString(parameters.Modulus),
                e = Base64Url.ToString(parameters.Exponent)
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the wrapped RSA; the finalizer path just marks
        /// the object disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (rsa != null)
                {
                    rsa.Dispose();
                    rsa = null;
                }
            }
            disposed = true;
        }

        ~Rsa()
        {
            Dispose(false);
        }
    }
}
