namespace Cyverex.ServiceManager.Authentication.Contracts.Constants
{
    public static class AuthHeaders
    {
        /// <summary>
        /// SourceEntry authentication method/provider
        /// See <see cref="AuthConstants"/> for supported values
        /// </summary>
        public const string AuthMethod = "Cyverex-AuthMethod";
    }
}
