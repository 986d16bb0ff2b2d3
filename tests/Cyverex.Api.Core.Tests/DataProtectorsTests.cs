using System.Security.Cryptography;
using System.Text;
using Cyverex.Api.Core.Contracts.Security;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    public class DataProtectorsTests
    {
        // The token protectors round-trip their own data, and data protected for one purpose (access token) is
        // refused by the protector of another (refresh token), on Windows DPAPI or on Mono's ProtectedData.
        [Fact]
        public void TokenProtectors_RoundTripAndRefuseAnotherPurpose()
        {
            byte[] ticket = Encoding.UTF8.GetBytes("ticket");
            byte[] protectedTicket = DataProtectors.GetAccessTokenProtector().Protect(ticket);

            Assert.Equal(ticket, DataProtectors.GetAccessTokenProtector().Unprotect(protectedTicket));
            Assert.ThrowsAny<CryptographicException>(() => DataProtectors.GetRefreshTokenProtector().Unprotect(protectedTicket));
        }
    }
}
