/*
 * Adds a bearer token to every request sent through this handler. The token is cached, and the
 * supplied accessor is asked for a new one only when none is held or the cached one is close to
 * expiry.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Plugins.Telemetry
{
    internal class AuthHttpClientHandler : HttpClientHandler
    {
        private readonly Func<Task<string>> _tokenAccessor;

        private string _token;

        internal AuthHttpClientHandler(Func<Task<string>> tokenAccessor)
        {
            _tokenAccessor = tokenAccessor;
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!IsTokenValid())
            {
                _token = await _tokenAccessor();
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return await base.SendAsync(request, cancellationToken);
        }

        private bool IsTokenValid()
        {
            if (string.IsNullOrEmpty(_token)) return false;

            var token = new JwtSecurityTokenHandler().ReadJwtToken(_token);
            var now = DateTime.UtcNow;
            // A token counts as usable from its start time until ten minutes before its expiry, so
            // one that expires at 12:00 is replaced by any request made from 11:50 on.
            return now > token.ValidFrom && now < token.ValidTo.Subtract(TimeSpan.FromMinutes(10));
        }
    }
}
