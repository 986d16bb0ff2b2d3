/*
 * Lower-case string tags for the o365 and win identity types.
 */
namespace Cyverex.Api.Core.Contracts.Security
{
    public static class IdentityTypes
    {
        public const string O365 = "o365";
        public const string Win = "win";
    }
}
