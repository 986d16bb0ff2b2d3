using System.Net.Http;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    [Collection("api servers")]
    public class OAuthEdgeCaseTests : IClassFixture<PublicApiFixture>
    {
        private readonly PublicApiFixture api;

        public OAuthEdgeCaseTests(PublicApiFixture api)
        {
            this.api = api;
        }

        // The Office 365 password grant where the identity platform issues no refresh token (offline_access not asked
        // for): the OAuth server still issues its access token.
        [Fact]
        public void O365PasswordGrant_WithoutRefreshToken_IssuesToken()
        {
            api.Entra.IssueRefreshToken = false;
            using (var http = new HttpClient())
            {
                Assert.False(string.IsNullOrEmpty(api.AcquireToken(http)));
            }
        }
    }
}
