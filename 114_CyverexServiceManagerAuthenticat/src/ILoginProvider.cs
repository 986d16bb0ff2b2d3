/*
 * Declares a login provider that turns a username and password into an Identity and fills its
 * claims.
 */
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Authentication.Contracts
{
    public interface ILoginProvider
    {
        Task<Models.Identity> TryLoginAsync(string username, string password);
        Task BuildRequiredClaims(Models.Identity identity);

    }
}
