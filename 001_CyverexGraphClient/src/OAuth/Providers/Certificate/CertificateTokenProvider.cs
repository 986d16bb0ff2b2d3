using Cyverex.Graph.Common;
using Microsoft.Identity.Client;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers.Certificate
{
    /// <summary>
    /// Gets an application token with the client credentials grant, the application proving itself
    /// with the certificate's private key. MSAL caches the token and gets a new one when it nears
    /// expiry.
    /// </summary>
    internal sealed class CertificateTokenProvider : ITokenProvider
    {
        internal CertificateTokenProvider(CertificateConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            this.Parameters = parameters;
        }

        private CertificateConnectionParameters Parameters { get; set; }

        public async Task<IAccessToken> AcquireAccessTokenAsync()
        {
            if (this.Parameters.Certificate.GetRSAPrivateKey() == null)
            {
                throw new InvalidOperationException(Strings.CertificateNoRsaPrivateKey);
            }

            var application = ConfidentialClientApplicationBuilder.Create(this.Parameters.ClientId)
                .WithAuthority(this.Parameters.Authority.ToString())
                .WithCertificate(this.Parameters.Certificate)
                .Build();

            Func<Task<AuthenticationResult>> acquire = () => application.AcquireTokenForClient(this.Parameters.Scope).ExecuteAsync();
            var result = await acquire().ConfigureAwait(false);

            return new MsalAccessToken(result, acquire)
            {
                ExpirationThreshold = this.Parameters.ExpirationThreshold
            };
        }
    }
}
