/*
 * Describes an acquired token with its value, tenant, user and scopes, plus an async call that
 * yields a string for authorizing requests.
 */
using System.Threading.Tasks;

namespace Cyverex.Graph.Client
{
    public interface IAccessToken
    {
        string TokenValue { get; }
        string Tenant { get; }
        string User { get; }
        string[] Scope { get; }
        Task<string> AuthorizeRequestAsync();
    }
}
