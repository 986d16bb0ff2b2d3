/*
 * Carries Office 365 sign-in query values as settable strings: code, state, error and its
 * description, return URL, and access, refresh and ID tokens.
 */
namespace AAWebUI.Infrastructure.Security
{
    public class O365SigninQueryParams
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
        public string ReturnUrl { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string IdToken { get; set; }
    }

}
