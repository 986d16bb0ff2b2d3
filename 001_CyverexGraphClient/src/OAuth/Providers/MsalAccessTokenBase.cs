/*
 * Abstract base for MSAL-backed tokens. Subclasses supply the token value, tenant, user and
 * authorization header. The expiry threshold, the scope and a semaphore admitting one holder at a
 * time live here.
 */
using Cyverex.Graph.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    internal abstract class MsalAccessTokenBase : IAccessToken
    {
        public abstract string TokenValue { get; }

        public abstract string Tenant { get; protected set; }

        public abstract string User { get; protected set; }

        public abstract Task<string> AuthorizeRequestAsync();

        public TimeSpan ExpirationThreshold { get; set; }

        public string[] Scope { get; set; }

        protected readonly SemaphoreSlim RefreshLock = new SemaphoreSlim(1, 1);
    }
}
