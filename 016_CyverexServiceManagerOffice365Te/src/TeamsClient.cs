/*
 * Reads Teams administrative data over REST for the service manager: a user's effective policies,
 * the package assigned to a user, and tenant broadcast meeting policies. Every method follows the
 * same pattern. It builds a URL under the fixed Teams endpoint, then runs the request inside the
 * injected retry policy and parses the JSON reply into contract models. When a FlurlHttpException
 * escapes the retries, the method logs it and throws it again to the caller.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Models;
using Flurl;
using Flurl.Http;
using log4net;
using Polly;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Teams
{
    public class TeamsClient : ITeamsClient
    {
        private const string teamsEndpoint = "https://api.interfaces.records.teams.microsoft.com";

        private readonly ILog logger;
        /// <summary>
        /// Only GetBroadcastPoliciesAsync uses this value, which it sends in a request header.
        /// </summary>
        private readonly string lyncServiceUrl;
        private readonly IAsyncPolicy retryPolicy;
        /// <summary>
        /// This token factory is awaited inside each retry delegate, so every attempt, including
        /// retries, fetches a token again.
        /// </summary>
        private readonly Func<Task<string>> acquireToken;

        public TeamsClient(string lyncServiceUrl, IAsyncPolicy retryPolicy, Func<Task<string>> acquireToken, ILog logger)
        {
            this.logger = logger;
            this.acquireToken = acquireToken;
            this.retryPolicy = retryPolicy;
            this.lyncServiceUrl = lyncServiceUrl;
        }

        public async Task<EffectivePolicy[]> GetUserPoliciesAsync(string userId)
        {
            // Url.Combine joins the segments with single slashes. For example, userId "abc" yields
            // Skype.User/users/abc/policies under the endpoint.
            var requestUri = Url.Combine(teamsEndpoint, "Skype.User/users", userId, "policies");

            try
            {
                // Only FlurlHttpException is logged here. Any other exception, including ones from
                // acquireToken, reaches the caller without a log entry.
                var policies = await this.retryPolicy.ExecuteAsync(async () => await requestUri
                    .WithOAuthBearerToken(await this.acquireToken())
                    .GetJsonAsync<EffectivePolicy[]>());

                return policies;
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("User policy list failed:", ex);
                throw ex;
            }
        }

        public async Task<PackageSummary> GetUserPackageAsync(string userId)
        {
            // The user is named by a "user" header rather than by the path, so every user shares
            // this one URL.
            var requestUri = Url.Combine(teamsEndpoint, "Teams.VerticalPackaging/package/assigned");

            try
            {
                var package = await this.retryPolicy.ExecuteAsync(async () => await requestUri
                    .WithHeader("user", userId)
                    .WithOAuthBearerToken(await this.acquireToken())
                    .GetJsonAsync<PackageSummary>());

                return package;
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("User package list failed:", ex);
                throw ex;
            }
        }

        public async Task<BroadcastPolicy[]> GetBroadcastPoliciesAsync()
        {
            var requestUri = Url.Combine(teamsEndpoint, "OcsPowershellWebservice/TeamsMeetingBroadcastPolicy");

            try
            {
                // The x-ms-target-uri header passes the constructor's service URL along with the
                // request.
                var policies = await this.retryPolicy.ExecuteAsync(async () => await requestUri
                    .WithOAuthBearerToken(await this.acquireToken())
                    .WithHeader("x-ms-target-uri", lyncServiceUrl)
                    .WithHeader("Accept", "application/json")
                    .GetJsonAsync<GraphSearchResponse<BroadcastPolicy>>());

                // The reply is a search-style wrapper, and only its Values array goes back to the
                // caller.
                return policies.Values;
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("Broadcast policy list failed:", ex);
                throw ex;
            }
        }
    }
}
