/*
 * Handles an anonymous sign-out request by filling the Login view's ViewBag with defaults, then
 * overlaying web settings read from the communication manager. It then branches on the configured
 * auth method. Methods other than Okta and Office 365 only query whether self-service is
 * available. Okta and Office 365 show a signed-out message and try to build a provider logout URL
 * that returns to a SignedOut page on this host. The local session is then cleared through Logoff,
 * and the request either redirects to the provider URL or renders the Login view.
 */
using AAWebUI.Infrastructure;
using AAWebUI.Misc;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.JwtObject;
using Newtonsoft.Json;
using System;
using System.Web.Mvc;
using AAWebUI.DataContexts;
using AAWebUI.ViewModels;
using System.Diagnostics;
using System.Linq;
using Cyverex.PolicyManager.Common.Entities;
using AAWebUI.Misc.AzLocalValidation;
using System.Security.Authentication;
using AAWebUI.Misc.Logging;
using Cyverex.PolicyManager.Common.Security;
using System.DirectoryServices.AccountManagement;
using System.ServiceModel;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json.Linq;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        [AllowAnonymous]
        public ActionResult SignOut()
        {
            string loginID = Request.QueryString["loginID"];
            // A missing loginID becomes an empty string before EscapeSingleQuote, and the result
            // fills both UserName and LoginID.
            ViewBag.UserName = ViewBag.LoginID = EscapeSingleQuote(loginID ?? "");
            ViewBag.ServerError = false;
            ViewBag.ErrorMessage = "";
            ViewBag.SSEnabled = false;
            ViewBag.BackgroundImage = DefaultImage;
            ViewBag.IsInfoMessage = false;
            ViewBag.InfoMessage = "";

            // The same manager instance serves both the settings fetch and the self-service checks
            // below.
            var mgr = CommunicationMgr.GetCommunicationManager(true);
            try
            {
                var webSettings = mgr.GetWebSettings();
                if (webSettings != null)
                {
                    FillBackgroundImage(webSettings);
                    ViewBag.EnableDoubleClick = webSettings.EnableDoubleClick;
                    ViewBag.HideSSLinksOnLogonPage = webSettings.HideSSLinksOnLogonPage;
                    ViewBag.HideKeepMeSignedInOnLogonPage = webSettings.HideKeepMeSignedInOnLogonPage;
                }
            }
            catch (Exception ex)
            {
                // A settings failure is only logged, so the page still renders with the default
                // background and the other settings-driven flags left unset.
                Response.AppendToLog((string.Format("[CyverexError]Login-GetWebSettings: {0}", ex.Message)));
                Trace.WriteLine(ex.Message);
                ViewBag.BackgroundImage = DefaultImage;
            }

            string retPageUrl = null;
            string f;
            var at = AppSettings.GetAuthMethod(out f);


            // Okta and Office 365 never query the server for self-service, so SSEnabled stays
            // false for them.
            if (at != AuthMethod.O365 && at != AuthMethod.Okta)
            {
                try
                {
                    bool isFreeware = mgr.IsFreewareMode();
                    ViewBag.SSEnabled = mgr.IsSelfServiceEnable() && !isFreeware;
                }
                catch (Exception ex)
                {
                    Response.AppendToLog(string.Format("[CyverexError]Login-IsSelfServiceEnable {0}", ex.Message));
                    ViewBag.SSEnabled = false;
                    ViewBag.ServerError = true;
                    // Any message containing "net.tcp:" is shown as Strings.ConnectionError
                    // instead of the raw exception text.
                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                        ViewBag.ErrorMessage = Strings.ConnectionError;
                    else
                        ViewBag.ErrorMessage = ex.Message;
                }
            }
            else
            {
                ViewBag.SSEnabled = false;
                ViewBag.IsInfoMessage = true;
                ViewBag.InfoMessage = Strings.SignedOutText;
                if (at == AuthMethod.Okta)
                {
                    var imp = new Impersonate();
                    try
                    {
                        // The principal is read only after Begin succeeds, and End in the finally
                        // block runs whether Begin failed or the logout call threw.
                        bool ok = imp.Begin();
                        if (ok)
                        {
                            var identity = imp.Principal?.GetOktaIdentity();
                            var oktaSettings = AppSettings.GetOktaSettings();
                            string redirectPostLogoutRedirectUri = Utils.BuildAbsoluteUrlEx("/DaltatorWebAdmin/SignedOut", string.Format("{0}://{1}:{2}", Request.Url.Scheme, Request.Url.Host, Request.Url.Port), null);
                            retPageUrl = OktaUtils.Logout(oktaSettings, identity, redirectPostLogoutRedirectUri);
                        }
                        else
                        {
                            Response.AppendToLog(string.Format("[CyverexError]SignOut retToLogin == false"));
                        }
                    }
                    catch (Exception ex)
                    {
                        Response.AppendToLog(string.Format("[CyverexError]SignOut error: {0}", ex));
                    }
                    finally
                    {
                        imp.End();
                    }
                }
                else if (at == AuthMethod.O365)
                {
                    try
                    {
                        var mstenantInfo = AppSettings.GetMs365TenantInfo();
                        // Both the app ID and the tenant ID are required; without them retPageUrl
                        // stays null and the Login view is returned.
                        if (mstenantInfo != null && !string.IsNullOrWhiteSpace(mstenantInfo.AzureAppId) && !string.IsNullOrWhiteSpace(mstenantInfo.TenantId))
                        {
                            var webSettings = AppSettings.GetWebSettingsCached();
                            bool isProxyRequest = webSettings?.UseAppProxy == true && Request.IsAzureAdProxy();
                            string redirectPostLogoutRedirectUri = Utils.BuildAbsoluteUrlEx("/DaltatorWebAdmin/SignedOut", isProxyRequest ? webSettings.IisServerName : string.Format("{0}://{1}:{2}/", Request.Url.Scheme, Request.Url.Host, Request.Url.Port), null);
                            retPageUrl = Ms365Utils.Logout(mstenantInfo, redirectPostLogoutRedirectUri);

                        }

                    }
                    catch (Exception ex)
                    {
                        // Logout errors are only logged, so sign-out still clears the local
                        // session and falls back to the Login view.
                        Response.AppendToLog(string.Format("[CyverexError]SignOut error: {0}", ex));
                    }
                }
            }
            // This runs after every auth branch, so the local session is ended before any redirect
            // to the provider.
            Logoff(this.Session, this.Request, this.Response);
            // A non-blank provider URL means a provider logout was built; without one, the Login
            // view renders with the ViewBag values set above.
            if (!string.IsNullOrWhiteSpace(retPageUrl))
                return Redirect(retPageUrl);
            return View("Login");
        }
    }
}
