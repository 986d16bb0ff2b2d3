/*
 * Holds the admin API scope name as a constant.
 */
namespace Cyverex.ServiceManager.Authorization.Identity
{
    internal class Scopes
    {
        internal const string AdminApi = "adminapi";
    }
}
