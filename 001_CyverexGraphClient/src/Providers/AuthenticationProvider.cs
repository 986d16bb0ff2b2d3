using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Providers
{
    /// <summary>
    /// Provider to define a current authentication method
    /// </summary>
    public sealed class AuthenticationProvider : IAuthProvider
    {
        private readonly AuthenticateRequestAsyncDelegate _authenticateDelegate;
        
        /// <summary>
        /// Constructor for AuthenticationProvider
        /// </summary>
        /// <param name="authenticateDelegate">Authentication delegate that will be executed for every request</param>
        public AuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateDelegate)
        {
            // A delegate is required so that AuthenticateRequestAsync never calls through null.
            ExceptionHelper.CheckArgumentNotNull(authenticateDelegate, "authenticateDelegate");

            this._authenticateDelegate = authenticateDelegate;
        }

        /// <summary>
        /// Authenticates a request 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            // The delegate is invoked for each request it is given, so any token caching is left
            // to the delegate.
            return _authenticateDelegate(request);
        }
    }
}
