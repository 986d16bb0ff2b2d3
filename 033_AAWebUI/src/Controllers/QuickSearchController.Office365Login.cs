/*
 * Handles the return from Microsoft 365 sign-in for the quick search area. The action first drops
 * any current sign-in, then reads the external sign-in parameters from the request. When the
 * provider reports that the user must interact, it sends the browser back to the interactive
 * Microsoft login. Otherwise it turns an access token, or an authorization code exchanged for one,
 * into an admin principal, caches it in PwdCache, signs the user in and redirects to the return
 * URL. Every failure ends by logging off and rendering the Login view with the error message.
 */
using AAWebUI.Extensions;
using AAWebUI.Infrastructure;
using AAWebUI.Infrastructure.IoC;
using AAWebUI.Infrastructure.Security;
using AAWebUI.Misc;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.PolicyModel;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO.Compression;
using System.Net.Http;
using System.Security;
using System.Web;
using System.Web.Mvc;
using Resources;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        /// <summary>
        /// Office365 login.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Office365Login()
        {
            // Any earlier sign-in and its cached claims are cleared first, so a failed attempt
            // cannot leave a previous user's session in place.
            AuthenticationManager.SignOut(Response.Cookies, Request.IsSecureConnection);
            Session["web-user-claims"] = null;

            ViewBag.ServerError = false;
            ViewBag.ErrorMessage = string.Empty;
            ViewBag.SSEnabled = false;

            // TrySetBackground may replace the default image. It also yields the settings whose
            // IisServerName is used below, and null settings end in TenantInfoError.
            ViewBag.BackgroundImage = DefaultImage;

            PolicyWebUiSettings settings;
            TrySetBackground(out settings);

            string errorMessage = null;
            try
            {
                // These parameters carry ReturnUrl, Error, ErrorDescription, AccessToken and Code.
                // Exactly one branch below handles them, chosen by whether Error is set.
                var externalParams = Utils.ExtractExternalSigninParams(Request);

                ViewBag.UserName = "";
                ViewBag.RedirectUrl = externalParams.ReturnUrl;
                ViewBag.NeedAddHash = true;

                var webSettings = AppSettings.GetMs365TenantInfo();

                // Both AzureAppId and TenantId must be non-blank. The exception message reaches
                // the Login view through the outer catch.
                if (webSettings == null || string.IsNullOrWhiteSpace(webSettings.AzureAppId) ||
                    string.IsNullOrWhiteSpace(webSettings.TenantId))
                    throw new ApplicationException(Strings.TenantInfoError);

                if (settings == null)
                    throw new ApplicationException(Strings.TenantInfoError);

                if (externalParams.Error != null)
                {
                    // These three error codes are compared case-insensitively. They mean the
                    // silent sign-in could not finish, so the user is sent to the interactive
                    // login instead of seeing an error. Any other error code falls through to the
                    // message below.
                    if ((StringComparer.OrdinalIgnoreCase.Equals(externalParams.Error, "user_authentication_required") ||
                        StringComparer.OrdinalIgnoreCase.Equals(externalParams.Error, "interaction_required")) ||
                        StringComparer.OrdinalIgnoreCase.Equals(externalParams.Error, "login_required"))
                    {
                        // webSettings was already checked for null above, so this block always
                        // runs once the error code matches.
                        if (webSettings != null)
                        {
                            var appSettings = AppSettings.GetWebSettingsCached();

                            var bRootAppProxy = appSettings.UseAppProxy && Request.IsAzureAdProxy();
                            string relativeUrlMs = "/DaltatorWebAdmin/MicrosoftSignin";
                            string absoluteUrlMs = Utils.BuildAbsoluteUrl(relativeUrlMs, settings.IisServerName, null);
                            string rootUrObject =
                                "/DaltatorWebAdmin/QuickSearch/Office365Login";
                            string objRootUrl = Utils.BuildAbsoluteUrl(rootUrObject,
                                bRootAppProxy
                                    ? appSettings.IisServerName
                                    : string.Format("{0}://{1}:{2}/", Request.Url.Scheme, Request.Url.Host, Request.Url.Port), 
                                externalParams.ReturnUrl ?? "/");
                            // The browser leaves for Microsoft and later comes back to this same
                            // action with a token, a code or an error.
                            return Redirect(Ms365Utils.Login(webSettings, absoluteUrlMs, objRootUrl, null, false));
                        }
                    }

                    // The readable description is preferred, and the bare error code is the
                    // fallback.
                    errorMessage = externalParams.ErrorDescription ?? externalParams.Error;
                }
                else
                {
                    var authSucceeded = false;
                    AdminPrincipal adminPrincipal = null;

                    // A token may arrive directly. If only a code is present, it is exchanged
                    // using the same MicrosoftSignin callback URL that the login redirect is built
                    // with.
                    var jwt = externalParams.AccessToken;
                    if (jwt == null && externalParams.Code != null)
                    {
                        try
                        {
                            var appSettings = AppSettings.GetWebSettingsCached();

                            var bRootAppProxy = appSettings.UseAppProxy && Request.IsAzureAdProxy();
                            string relativeUrlMs = "/DaltatorWebAdmin/MicrosoftSignin";
                            string absoluteUrlMs = Utils.BuildAbsoluteUrl(relativeUrlMs, settings.IisServerName, null);
                            jwt = Ms365Utils.ExchangeCodeToAuthToken(webSettings, absoluteUrlMs,
                                externalParams.Code);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                            authSucceeded = false;
                            Response.AppendToLog($"[CyverexError]Office365Login-GetAuthUser(code): {ex.Message}");
                            // Rethrowing hands the exception to the outer catch, which shows its
                            // message on the Login view.
                            throw;
                        }
                    }

                    // When neither a token nor a code arrived, the error shown is just
                    // "access_token".
                    if (jwt == null)
                    {
                        throw new InvalidOperationException("access_token");
                    }

                    try
                    {
                        // Guest accounts in the token are refused unless external authentication
                        // is allowed by the application settings.
                        if (!AppSettings.AllowOffice365ExternalAuth() && Utils.IsGuestUser(jwt))
                        {
                            throw new ApplicationException(Strings.LoginWithExternalAccError);
                        }
                        adminPrincipal = Response.AuthMs365User(jwt);
                        authSucceeded = adminPrincipal != null;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                        authSucceeded = false;
                        Response.AppendToLog($"[CyverexError]Office365Login-GetAuthUser(access_token): {ex.Message}");
                        throw;
                    }

                    var ms365Identity = adminPrincipal.AdminIdentity as Ms365Identity;

                    if (authSucceeded)
                    {
                        // Any earlier cache entry for this identity is removed before the fresh
                        // entry is stored under userInfo.Id.
                        AuthHelper.RemoveMs365Identity(PwdCache, ms365Identity);

                        // The user principal name is lower-cased, and the object id is used when
                        // there is no principal name.
                        string userName =
                            ms365Identity.UserPrincipalName?.ToLower() ??
                            ms365Identity.ObjectId.ToString().ToLower();
                        var userInfo = ms365Identity.ToUserInfo();
                        // No password is known for a Microsoft 365 sign-in, so the entry holds an
                        // empty SecureString. Issued records local time.
                        PwdCache[userInfo.Id] = new PwdInfo
                        {
                            Issued = DateTime.Now,
                            Pwd = new SecureString(),
                            UserInfoData = userInfo,
                            AdminPrincipal = adminPrincipal
                        };

                        SignIn(userInfo, userName, false);
                        // The user info is placed in the request items before the web login record
                        // is added.
                        HttpContext.Items.Add("User", userInfo);
                        AddWebLoginRecord();
                        // ProhibitedUrls is passed along with the return URL, which defaults to
                        // "/".
                        return Redirect(RedirectManager.UrlFromReturnUrl(
                                            Url,
                                            externalParams.ReturnUrl ?? "/",
                                            ProhibitedUrls));
                    }

                }
            }
            catch (Exception exception)
            {
                // Every failure in the sign-in path ends here, and its message becomes the error
                // shown to the user.
                Response.AppendToLog($"[CyverexError]Office365Login-1: {exception.Message}");
                errorMessage = exception.Message;
            }

            ViewBag.SSEnabled = false;
            try
            {
                // Self-service depends on it being enabled and not running in freeware mode. Any
                // failure is logged and leaves it off.
                var cm = CommunicationMgr.GetCommunicationManager(true);
                var isFreeware = cm.IsFreewareMode();
                ViewBag.SSEnabled = cm.IsSelfServiceEnable() && !isFreeware;
            }
            catch (Exception ex)
            {
                ViewBag.SSEnabled = false;
                Response.AppendToLog($"[CyverexError]Office365Login-2: {ex.Message}");
            }
            ViewBag.SSEnabled = false;
            ViewBag.ServerError = true;
            ViewBag.ErrorMessage = errorMessage;

            // Logoff runs on every path that reaches the Login view.
            Logoff(Session, Request, Response);
            return View("Login");

        }

    }
}
