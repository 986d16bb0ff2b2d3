/*
 * A plain settable container for values named after an external sign-in callback: code, state,
 * error details, return URL and tokens; it has no logic.
 */
namespace AAWebUI.Infrastructure.Security
{
  public class ExternalSigninQueryParams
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
