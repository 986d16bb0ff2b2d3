/*
 * Issues single-use authorization codes held in process memory. CreateAsync stores the serialized
 * ticket under a random code, and ReceiveAsync removes that entry while restoring the ticket. A
 * code therefore works once, and all codes are lost when the process restarts. Only the async
 * members are supported.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Cyverex.Api.OAuth.Tokens
{
    internal sealed class AuthTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        ///     Hold the auth tokens in memory
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _authenticationCodes =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public void Create(AuthenticationTokenCreateContext context)
        {
            throw new NotSupportedException();
        }

        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            // Two GUIDs in n format, 32 hex digits each, give a 64-character code.
            context.SetToken(Guid.NewGuid().ToString("n") + Guid.NewGuid().ToString("n"));
            _authenticationCodes[context.Token] = context.SerializeTicket();
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException();
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            string value;
            // TryRemove makes redemption single-use even under concurrent requests. An unknown or
            // already-used code leaves the context without a ticket.
            if (_authenticationCodes.TryRemove(context.Token, out value))
            {
                context.DeserializeTicket(value);
            }
        }
    }
}
