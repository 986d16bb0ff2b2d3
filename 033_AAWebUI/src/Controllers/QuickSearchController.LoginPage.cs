/*
 * Runs the anonymous login page: it drops any current sign-in, fills the ViewBag keys the login
 * view reads, and then picks a path from the configured AuthMethod. Browsers reporting IE at major
 * version 9 or below, except 7, are turned away before any authentication setting is read. O365
 * and Okta end in a redirect to the external sign-in URL built from settings. Any other method
 * renders the view with a self-service flag. The fatalError flag carries failures from the
 * background step and the method lookup, so later steps are skipped and the view renders with its
 * defaults or an error message.
 */
using System;
using System.Web.Mvc;
using Cyverex.PolicyManager.Common;
using AAWebUI.Infrastructure;
using AAWebUI.Infrastructure.Security;
using AAWebUI.Misc;
using AAWebUI.Models;

namespace AAWebUI.Controllers
{
    [Authorize]
    public partial class QuickSearchController : Controller
    {
        #region - Actions -
        /// <summary>
        /// Needed because the class carries [Authorize]; without it an unauthenticated user could
        /// never reach the page that lets them sign in.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            // Signing out and clearing the session claims first means opening this page always
            // discards the current identity, so stale cookies or cached claims cannot leak into
            // the next login.
            AuthenticationManager.SignOut(Response.Cookies, Request.IsSecureConnection);
            Session["web-user-claims"] = null;

            // Defaults for every key the view reads; the error branches below overwrite only
            // ServerError, ErrorMessage and SSEnabled.
            ViewBag.ServerError = false;
            ViewBag.ErrorMessage = string.Empty;
            ViewBag.IsInfoMessage = false;
            ViewBag.InfoMessage = string.Empty;
            ViewBag.SSEnabled = false;
            var loginID = Request.QueryString["loginID"];
            // Only the ViewBag copy is made non-null; the raw loginID stays null when the
            // parameter is absent, which the O365 and Okta branches test to decide on the cookie
            // fallback. An empty "loginID=" is not null and skips that fallback.
            ViewBag.LoginID = EscapeSingleQuote(loginID ?? string.Empty);
            ViewBag.UserName = ViewBag.LoginID;
            ViewBag.RedirectUrl = returnUrl;
            ViewBag.NeedAddHash = true;
            ViewBag.BackgroundImage = DefaultImage;

            // The returned flag becomes fatalError, and settings may come back null, which the
            // unsupported-browser check guards against.
            bool fatalError = TrySetBackground(out var settings);

            //Internet Explorer 9 and older are blocked
            if (Request.Browser.Browser == "IE" || Request.Browser.Browser == "InternetExplorer")
                if (Request.Browser.MajorVersion <= 9 && Request.Browser.MajorVersion != 7)//Skip Compatibility View Reports (IE7 Mode).
                {
                    // A configured UnsupportedUrl wins over the local "Unsupported" view. Example:
                    // IE 8 is blocked, IE 7 passes as compatibility mode, IE 10 passes.
                    if (settings != null && !string.IsNullOrWhiteSpace(settings.UnsupportedUrl))
                        return Redirect(settings.UnsupportedUrl);
                    return View("Unsupported");
                }

            //Redirect back to the page the user was trying to access.
            var querystringurl = Request.QueryString["ReturnURL"];
            // The query value is kept only if it contains neither "/Login" nor "/SignOut",
            // ignoring case, so a successful login cannot bounce back to these pages. Example:
            // "/Reports/a" becomes "%2FReports%2Fa", while "/account/LOGIN" becomes empty. The
            // returnUrl parameter is not filtered and goes to RedirectUrl and the callbacks as is.
            if (querystringurl != null && querystringurl.IndexOf("/Login", StringComparison.OrdinalIgnoreCase) == -1 && querystringurl.IndexOf("/SignOut", StringComparison.OrdinalIgnoreCase) == -1)
                ViewBag.ReturnUrl = !string.IsNullOrWhiteSpace(querystringurl) ? Uri.EscapeDataString(querystringurl) : string.Empty;
            else
                ViewBag.ReturnUrl = string.Empty;
                
            // The switch runs only when GetAuthMethod succeeded, so this initial value only
            // satisfies definite assignment.
            AuthMethod MainAuthentication = AuthMethod.AdForms;
            if (!fatalError)
                try
                {
                    MainAuthentication = AppSettings.GetAuthMethod(out _);
                }
                catch (Exception ex)
                {
                    fatalError = true;
                    Response.AppendToLog("[CyverexError]Login2: " + ex.Message);
                    ViewBag.SSEnabled = false;
                    ViewBag.ServerError = true;
                    var errorMessage = ex.Message;
                    // Messages containing "net.tcp:" are swapped for a generic connection error;
                    // any other message is shown as is. Every catch below repeats this rule.
                    if (!string.IsNullOrWhiteSpace(errorMessage) && errorMessage.Contains("net.tcp:"))
                        ViewBag.ErrorMessage = Strings.ConnectionError;
                    else
                        ViewBag.ErrorMessage = errorMessage;
                }

            if (!fatalError)
            {
                switch (MainAuthentication)
                {
                    case AuthMethod.O365:
                        {
                            ViewBag.SSEnabled = false;
                            try
                            {
                                // Without a loginID in the query string, the "CyverexLL" cookie
                                // supplies it. The last argument then reports whether a non-blank
                                // login hint is being passed.
                                if (loginID == null)
                                    loginID = Request.Cookies.Get("CyverexLL")?.Value;
                                // Without both AzureAppId and TenantId the branch throws into its
                                // own catch, and the page shows TenantInfoError instead of
                                // redirecting.
                                var tenantInfo = AppSettings.GetMs365TenantInfo();
                                if (tenantInfo != null && !string.IsNullOrWhiteSpace(tenantInfo.AzureAppId) &&
                                    !string.IsNullOrWhiteSpace(tenantInfo.TenantId))
                                {
                                    var webSettings = AppSettings.GetWebSettingsCached();
                                    bool isFromAzureAdProxy = webSettings.UseAppProxy && Request.IsAzureAdProxy();

                                    var signinResource = "/DaltatorWebAdmin/MicrosoftSignin";
                                    var redirectUrl = Misc.Utils.BuildAbsoluteUrl(signinResource, settings.IisServerName, null);
                                    var callbackResource = "/DaltatorWebAdmin/QuickSearch/Office365Login";
                                    var callbackUrl = Misc.Utils.BuildAbsoluteUrl(callbackResource, isFromAzureAdProxy ? webSettings.IisServerName : $"{Request.Url.Scheme}://{Request.Url.Host}:{Request.Url.Port}/", returnUrl);
                                    // loginID may still be null here, in which case the final
                                    // argument is false.
                                    return Redirect(Ms365Utils.Login(tenantInfo, redirectUrl, callbackUrl, loginID, !string.IsNullOrWhiteSpace(loginID)));
                                }
                                else
                                    throw new ApplicationException(Strings.TenantInfoError);
                            }
                            catch (Exception ex)
                            {
                                // No redirect happens on failure; the break falls through to
                                // render the login view with the error.
                                ViewBag.SSEnabled = false;
                                ViewBag.ServerError = true;
                                var errorMessage = ex.Message;
                                if (!string.IsNullOrWhiteSpace(errorMessage) &&
                                    errorMessage.Contains("net.tcp:"))
                                    ViewBag.ErrorMessage = Strings.ConnectionError;
                                else
                                    ViewBag.ErrorMessage = errorMessage;
                                Response.AppendToLog("[CyverexError]Login2: " + ex.Message);
                            }

                            break;
                        }
                    case AuthMethod.Okta:
                        {
                            ViewBag.SSEnabled = false;
                            // This is the same cookie fallback as the O365 branch, done before the
                            // try, so a cookie read failure is not caught here.
                            if (loginID == null)
                                loginID = Request.Cookies.Get("CyverexLL")?.Value;
                            try
                            {
                                // The extension flag is checked before any Okta settings are read.
                                if (!AppSettings.GetOktaExtensionEnabled())
                                    throw new ApplicationException(Strings.OktaExtensionDisabledError);

                                var oktaSettings = AppSettings.GetOktaSettings();
                                var webSettings = AppSettings.GetWebSettingsCached();
                                // All four of Domain, ClientId, ClientSecret and Anchor must be
                                // non-blank, or OktaSettingsError is shown.
                                if (oktaSettings != null && !string.IsNullOrWhiteSpace(oktaSettings.Domain) &&
                                    !string.IsNullOrWhiteSpace(oktaSettings.ClientId) &&
                                    !string.IsNullOrWhiteSpace(oktaSettings.ClientSecret) &&
                                    !string.IsNullOrWhiteSpace(oktaSettings.Anchor))
                                {
                                    var signinResource = "/DaltatorWebAdmin/ExternalSignin";
                                    var redirectUrl = Misc.Utils.BuildAbsoluteUrl(signinResource, settings.IisServerName, null);
                                    var callbackResource = "/DaltatorWebAdmin/QuickSearch/OktaLogin";
                                    // Unlike the O365 branch, there is no proxy variant here; the
                                    // callback always uses the request's own address.
                                    var callbackUrl = Misc.Utils.BuildAbsoluteUrl(callbackResource, $"{Request.Url.Scheme}://{Request.Url.Host}:{Request.Url.Port}/", returnUrl);
                                    return Redirect(OktaUtils.Login(oktaSettings, redirectUrl, callbackUrl, loginID, !string.IsNullOrWhiteSpace(loginID)));
                                }
                                else
                                    throw new ApplicationException(Strings.OktaSettingsError);
                            }
                            catch (Exception ex)
                            {
                                ViewBag.SSEnabled = false;
                                ViewBag.ServerError = true;
                                var errorMessage = ex.Message;
                                if (!string.IsNullOrWhiteSpace(errorMessage) &&
                                    errorMessage.Contains("net.tcp:"))
                                    ViewBag.ErrorMessage = Strings.ConnectionError;
                                else
                                    ViewBag.ErrorMessage = errorMessage;
                                Response.AppendToLog("[CyverexError]Login2: " + ex.Message);
                            }

                            break;
                        }
                    default:
                        try
                        {
                            // Covers AdForms and every other method value. Self-service is offered
                            // only when it is enabled and freeware mode is off.
                            var com = CommunicationMgr.GetCommunicationManager(true);
                            
                            var freeware = com.IsFreewareMode();
                            ViewBag.SSEnabled = com.IsSelfServiceEnable() && !freeware;
                        }
                        catch (Exception ex)
                        {
                            // A failure here does not set fatalError, but it doesn't need to,
                            // since only the view render follows.
                            ViewBag.SSEnabled = false;
                            ViewBag.ServerError = true;
                            var errorMessage = ex.Message;
                            if (!string.IsNullOrWhiteSpace(errorMessage) &&
                                errorMessage.Contains("net.tcp:"))
                                ViewBag.ErrorMessage = Strings.ConnectionError;
                            else
                                ViewBag.ErrorMessage = errorMessage;
                            Response.AppendToLog("[CyverexError]Login2: " + ex.Message);
                        }
                        break;
                }

            }
            // Reached from this default path, from a failed O365 or Okta branch, or after a fatal
            // error, always with the ViewBag values set above.
            return View();
        }
        #endregion
    }
}
