/*
 * Handles sign-in through an external identity provider for the quick search site. It also runs
 * self-service commands and provides a shared sign-out. OktaLogin either redirects the browser to
 * the provider's login page or reads the tokens or authorization code the provider returned. It
 * then authenticates the user, stores a PwdInfo entry in the shared PwdCache, issues a forms
 * ticket through SignIn and redirects to the return URL. Any failure ends on the Login view, with
 * the error shown and the session cleared by Logoff. LoginSelf turns posted self-service
 * parameters into name/value pairs, runs a reusable rule and returns the outcome as JSON.
 */
using AAWebUI.Extensions;
using AAWebUI.Infrastructure;
using AAWebUI.Infrastructure.Security;
using AAWebUI.Misc;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using static AAWebUI.Infrastructure.Security.AuthenticationManager;

namespace AAWebUI.Controllers
{
	public partial class QuickSearchController : System.Web.Mvc.Controller
	{
        [AllowAnonymous]
        public System.Web.Mvc.ActionResult OktaLogin()
        {
            // Clears any earlier sign-in cookie and cached claims, so each attempt starts signed
            // out.
            AuthenticationManager.SignOut(Response.Cookies, Request.IsSecureConnection);
            Session["web-user-claims"] = null;

            // These are the defaults the Login view needs when the action falls through to the
            // error page below.
            this.ViewBag.ServerError = false;
            this.ViewBag.ErrorMessage = string.Empty;
            this.ViewBag.SSEnabled = false;
            this.ViewBag.BackgroundImage = QuickSearchController.DefaultImage;

            PolicyWebUiSettings policyWebUiSettings;
            // policyWebUiSettings supplies IisServerName, which is used below to build the
            // ExternalSignin address.
            this.TrySetBackground(out policyWebUiSettings);

            string errorMessage = null;
            try
            {
                // A disabled extension throws. The outer catch turns the exception's message into
                // the error shown on the Login view.
                if (!AppSettings.GetOktaExtensionEnabled())
                {
                    throw new ApplicationException(Strings.OktaExtensionDisabledError);
                }

                var oktaSettings = AppSettings.GetOktaSettings();
                // All four settings must be non-blank; a missing Domain, ClientId, ClientSecret or
                // Anchor stops the flow here.
                if (oktaSettings == null || string.IsNullOrWhiteSpace(oktaSettings.Domain) || string.IsNullOrWhiteSpace(oktaSettings.ClientId) || string.IsNullOrWhiteSpace(oktaSettings.ClientSecret) || string.IsNullOrWhiteSpace(oktaSettings.Anchor))
                {
                    throw new ApplicationException(Strings.OktaSettingsError);
                }

                // Reads the provider's callback values from the request: ReturnUrl, Error,
                // ErrorDescription, AccessToken, IdToken and Code.
                ExternalSigninQueryParams sysg = Misc.Utils.ExtractExternalSigninParams(Request);
                this.ViewBag.UserName = "";
                this.ViewBag.RedirectUrl = sysg.ReturnUrl;
                this.ViewBag.NeedAddHash = true;

                if (sysg.Error != null)
                {
                    // Only these three error codes, compared case-insensitively, mean the user
                    // must log in interactively and trigger a redirect; any other error is shown
                    // as a message.
                    if (StringComparer.OrdinalIgnoreCase.Equals(sysg.Error, "user_authentication_required") || StringComparer.OrdinalIgnoreCase.Equals(sysg.Error, "interaction_required") || (StringComparer.OrdinalIgnoreCase.Equals(sysg.Error, "login_required")))
                    {
                        if (oktaSettings != null
                            && !string.IsNullOrWhiteSpace(oktaSettings.Domain)
                            && !string.IsNullOrWhiteSpace(oktaSettings.ClientId)
                            && !string.IsNullOrWhiteSpace(oktaSettings.ClientSecret)
                            && !string.IsNullOrWhiteSpace(oktaSettings.Anchor)
                        )
                        {
                            const string externalSigninActionRelativePath = "/DaltatorWebAdmin/ExternalSignin";
                            // The ExternalSignin address is built the same way here and before the
                            // code exchange, because OAuth requires the redirect address to match
                            // between the login request and the token request.
                            var externalSigninUri = Misc.Utils.BuildAbsoluteUrl(externalSigninActionRelativePath, policyWebUiSettings.IisServerName, null);

                            const string oktaLoginActionRelativePath = "/DaltatorWebAdmin/QuickSearch/OktaLogin";
                            var loginUri = Misc.Utils.BuildAbsoluteUrl(oktaLoginActionRelativePath, $"{Request.Url.Scheme}://{Request.Url.Host}:{Request.Url.Port}/", sysg.ReturnUrl ?? "/");
                            var url = OktaUtils.Login(oktaSettings, externalSigninUri, loginUri, null, false);
                            return Redirect(url);
                        }
                    }
                    // Prefers the provider's readable description and falls back to the bare error
                    // code.
                    errorMessage = sysg.ErrorDescription ?? sysg.Error;
                }
                else
                {
                   var isError = false;
                    AdminPrincipal adminPrincipal = null;

                    string accessToken = sysg.AccessToken;
                    string idToken = sysg.IdToken;
                    // A code is exchanged only when a token is missing and a non-blank code was
                    // returned. When both tokens arrive directly, the exchange is skipped.
                    if ((accessToken == null || idToken == null) && !string.IsNullOrWhiteSpace(sysg.Code))
                    {
                        try
                        {
                            const string externalSigninActionRelativePath = "/DaltatorWebAdmin/ExternalSignin";
                            var externalSigninUri = Misc.Utils.BuildAbsoluteUrl(externalSigninActionRelativePath, policyWebUiSettings.IisServerName, null);

                            (accessToken, idToken) = OktaUtils.ExchangeCodeToAuthToken(oktaSettings, externalSigninUri, sysg.Code);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex.Message);
                            isError = false;
                            this.Response.AppendToLog("[CyverexError]OktaLogin-GetAuthUser(code): " + ex.Message);
                            // Rethrowing sends the exchange failure to the outer catch, which
                            // shows it on the Login view.
                            throw;
                        }
                    }

                    // The access token is required; the id token may still be null at this point.
                    if (accessToken == null)
                    {
                        throw new InvalidOperationException("access_token");
                    }

                    try
                    {
                        adminPrincipal = this.Response.AuthOktaUser(accessToken, idToken);
                        // isError becomes true only when AuthOktaUser returned a principal, and
                        // only then does the sign-in block below run.
                        isError = adminPrincipal != null;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                        isError = false;
                        this.Response.AppendToLog("[CyverexError]OktaLogin-GetAuthUser(access_token): " + ex.Message);
                        throw;
                    }

                    OktaIdentity oktaIdentity = adminPrincipal.AdminIdentity as OktaIdentity;

                    if (isError)
                    {
                        // Removes older cache entries for this identity before adding the new one
                        // under the user id. Pwd is an empty SecureString because no password is
                        // involved in this sign-in.
                        AuthHelper.RemoveOktaIdentity(QuickSearchController.PwdCache, oktaIdentity);
                        // The lower-cased subject becomes the forms ticket's user name.
                        var subject = oktaIdentity.Subject?.ToLower();
                        var ui = oktaIdentity.ToUserInfo();
                        QuickSearchController.PwdCache[ui.Id] = new PwdInfo { Issued = DateTime.Now, Pwd = new SecureString(), UserInfoData = ui, AdminPrincipal = adminPrincipal };
                        SignIn(ui, subject, false);
                        // Makes the signed-in user available to the rest of this request.
                        this.HttpContext.Items.Add("User", ui);
                        AddWebLoginRecord();
                        // The return URL is resolved against ProhibitedUrls before redirecting,
                        // defaulting to "/".
                        return Redirect(RedirectManager.UrlFromReturnUrl(base.Url, sysg.ReturnUrl ?? "/", QuickSearchController.ProhibitedUrls));
                    }
                }
            }
            catch (Exception ex)
            {
                this.Response.AppendToLog("[CyverexError]OktaLogin-1: " + ex.Message);
                errorMessage = ex.Message;
            }

            this.ViewBag.SSEnabled = false;
            try
            {
                // Asks the administration service whether self-service is enabled outside freeware
                // mode; any failure is logged and leaves the flag false.
                CommunicationMgr comManager = CommunicationMgr.GetCommunicationManager(true);
                bool isFreewareEdition = comManager.IsFreewareMode();
                this.ViewBag.SSEnabled = comManager.IsSelfServiceEnable() && !isFreewareEdition;
            }
            catch (Exception ex)
            {
                this.ViewBag.SSEnabled = false;
                this.Response.AppendToLog("[CyverexError]OktaLogin-2: " + ex.Message);
            }
            this.ViewBag.SSEnabled = false;
            this.ViewBag.ServerError = true;
            this.ViewBag.ErrorMessage = errorMessage;
            // Clears the session and sign-in cookies so the error page is shown signed out.
            Logoff(Session, Request, Response);

            return View("Login");
        }

        /// <summary>
        /// Builds a version 1 forms ticket named after userkey, issued now and expiring in 30 days,
        /// with the serialized UserInfo as its user data. The encrypted ticket, its expiration and
        /// whether the request is HTTPS are passed to AuthenticationManager.SignIn, which writes
        /// the sign-in.
        /// </summary>
        private void SignIn(UserInfo ui, string userkey, bool persist)
        {
            var jsonUser = JsonConvert.SerializeObject(ui);

            var expirationDateTime = DateTime.Now.AddDays(30);
            var ticket = new FormsAuthenticationTicket(1, userkey, DateTime.Now, expirationDateTime, persist, jsonUser, FormsAuthentication.FormsCookiePath);
            var e = FormsAuthentication.Encrypt(ticket);

            AuthenticationManager.SignIn(HttpContext, ui, e, persist, ticket.Expiration, Request.IsSecureConnection);
        }

        /// <summary>
        /// Runs a self-service command and always returns a JSON result. Errors never escape; they
        /// are written to ErrorString, and success sets Results and MessageString.
        /// </summary>
        private ActionResult LoginSelf(SelfServiceData selfservice)
        {
            var operationResult = new StandardOperationResult
            {
                ErrorString = string.Empty,
                MessageString = string.Empty
            };
            JsonResult jsonResult;
            try
            {
                var commandId = selfservice.CommandId;
                var guidCsvs = selfservice.SelectedIds;
                var validateData = selfservice.ValidateData;
                var getAdditionalProperties = selfservice.GetAdditionalProperties;

                if (string.IsNullOrWhiteSpace(commandId))
                    throw new Exception("The parameter is incorrect.");

                // The selected ids always come first under this fixed key, as an empty string when
                // none were sent.
                var externalData = new List<ExtSetVal> { new ExtSetVal() { Id = "CyverexSelectedObjectsIds", Val = guidCsvs ?? string.Empty } };

                if (selfservice.SpecifiedParameters != null && selfservice.SpecifiedParameters.Any())
                {
                    var parameterValues = new Dictionary<string, string>();
                    // SpecifiedParameters is a JSON object. Nested arrays and objects become
                    // collections and are written back as compact JSON; date strings become
                    // DateTime values formatted by ToUtcParameterText; other values use ToString.
                    // For example, {"Tags":["a","b"],"Count":3} gives Tags = ["a","b"] and Count =
                    // "3".
                    Dictionary<string, object> specifiedParam = JsonConvert.DeserializeObject<Dictionary<string, object>>(selfservice.SpecifiedParameters);
                    foreach (var keyValue in specifiedParam)
                    {
                        string value;
                        if (keyValue.Value is System.Collections.ICollection)
                        {
                            value = JsonConvert.SerializeObject(keyValue.Value, Formatting.None);
                        }
                        else
                        {
                            if (keyValue.Value is DateTime date)
                                value = date.ToUtcParameterText();
                            else
                                value = keyValue.Value?.ToString();
                        }
                        parameterValues.Add(keyValue.Key, value);
                    }

                    foreach (var keyval in parameterValues)
                    {
                        // Entries with blank names are dropped; null values are passed on as null.
                        if (string.IsNullOrWhiteSpace(keyval.Key))
                            continue;
                        externalData.Add(new ExtSetVal() { Id = keyval.Key, Val = keyval.Value });
                    }
                }

                // Commit is always set. ValidateData adds Dryrun and takes priority, so
                // getAdditionalProperties is honoured only when ValidateData is false.
                ExecutionFlagsEnum flags = ExecutionFlagsEnum.Commit;
                if (validateData)
                    flags |= ExecutionFlagsEnum.Dryrun;
                else if (getAdditionalProperties)
                    flags |= ExecutionFlagsEnum.ValidateAndGetAdditionalProperties;

                this.AddClientIpParam(externalData);
                var webCommnd = CommunicationMgr.GetCommunicationManager(true);
                var commandResult = webCommnd.RunReusableActionRuleSS(externalData, new RuleExecutionContext() { Flags = flags });
                if (commandResult != null)
                {
                    // An error is reported only when the Error flag is set and a message is
                    // present; otherwise the result data is returned as success.
                    if (commandResult.OperationStatus.HasFlag(OperationStatusEnum.Error) && !string.IsNullOrWhiteSpace(commandResult.Message))
                    {
                        operationResult.ErrorString = commandResult.Message;
                    }
                    else
                    {
                        operationResult.Results = commandResult.JsonResultData;
                        operationResult.MessageString = Strings.Commandcompletedsuccessfully;
                    }
                }
                else
                    operationResult.ErrorString = Strings.Thereisaproblemwiththeadministrationservice;
            }
            catch (Exception ex)
            {
                this.Response.AppendToLog("[CyverexError]Login-IsSelfServiceEnable2: " + ex.Message);
                // Connection failures whose message mentions net.tcp are replaced with a
                // friendlier message.
                if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                    operationResult.ErrorString = Strings.netTcpError;
                else
                    operationResult.ErrorString = ex.Message;
            }

            // The result is serialized to a string first, so the client receives a JSON-encoded
            // string. The length limit is raised to allow large result data.
            jsonResult = Json(JsonConvert.SerializeObject(operationResult), JsonRequestBehavior.AllowGet);
            jsonResult.MaxJsonLength = int.MaxValue;
            return jsonResult;
        }

        /// <summary>
        /// Tolerates a null session, and signs out the cookies whether or not a session exists.
        /// </summary>
        private static void Logoff(HttpSessionStateBase session, HttpRequestBase request, HttpResponseBase response)
        {
            if (session != null)
            {
                session["web-user-claims"] = null;
                session.Clear();
                session.Abandon();
            }
            AuthenticationManager.SignOut(response.Cookies, request.IsSecureConnection);
        }

        /// <summary>
        /// Anonymous action that renders its default view.
        /// </summary>
        [AllowAnonymous]
        public System.Web.Mvc.ActionResult Unsupported()
        {
            return View();
        }
    }
}
