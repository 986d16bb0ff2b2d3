/*
 * Issues refresh tokens that carry their ticket inside them, so nothing is stored on the server.
 * CreateAsync extends the ticket to 365 days from now and uses the serialized ticket itself as the
 * token. ReceiveAsync deserializes whatever token arrives.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Cyverex.Api.OAuth.Tokens
{
    internal sealed class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        public void Create(AuthenticationTokenCreateContext context)
        {
            throw new NotSupportedException();
        }

        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            // The expiry is set before serializing so that the 365-day lifetime is part of the
            // token text.
            context.Ticket.Properties.ExpiresUtc = DateTime.UtcNow.AddDays(365.0D);
            context.SetToken(context.SerializeTicket());
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException();
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            // The token text is the serialized ticket, so it is deserialized directly without a
            // lookup.
            context.DeserializeTicket(context.Token);
        }
    }
}
