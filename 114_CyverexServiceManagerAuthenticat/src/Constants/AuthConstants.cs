/*
 * Holds the string names of two authentication schemes, Local and Aad, as constants.
 */
namespace Cyverex.ServiceManager.Authentication.Contracts.Constants
{
    public static class AuthConstants
    {
        public static class AuthenticaionSchemeNames
        {
            public const string Local = "Bearer";
            public const string Aad = "office365";
        }
    }
}
